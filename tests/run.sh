#!/usr/bin/env bash
# Runs the built program on the stand-in library and checks what it prints.
cd "$(dirname "$0")/.." || exit 2
passed=0 failed=0

# run NAME [VAR=value ...]: starts the program with those settings and no standard input.
run() {
    name=$1; shift
    output=$(env "$@" dotnet build/BrisatecDirectDemo.dll </dev/null 2>&1)
    ok=1
}
has() { grep -qF -- "$1" <<<"$output" || { echo "  missing: $1"; ok=0; }; }
lacks() { ! grep -qF -- "$1" <<<"$output" || { echo "  unexpected: $1"; ok=0; }; }
matches() { grep -qE -- "$1" <<<"$output" || { echo "  missing: $1"; ok=0; }; }
check() {
    if ((ok)); then passed=$((passed + 1)); echo "ok: $name"
    else failed=$((failed + 1)); echo "FAIL: $name"; echo "$output" | sed 's/^/    /'; fi
}

run "default device"
has "Found 1 device(s)."
matches '^Model: .+, Serial: .+, HW: .+$'
has "Wavelength count: 2048"
has "Wavelength range: 340.00 ~ 1020.00 nm"
matches '^Current integration time: [0-9]+ us$'
matches "^0 +340.000 +[0-9]+$"
matches "^2047 +1020.000 +[0-9]+$"
has "(total 2048 points)"
has "Selected: pixels 181..1384, count=1204"
has "Done."
check

run "no device" BRISATEC_DEVICES=0
has "No device found."
lacks "Model:"
lacks "Done."
check

run "range not strictly holding 400 to 800 nm" BRISATEC_START_NM=400 BRISATEC_END_NM=1000
has "Wavelength range: 400.00 ~ 1000.00 nm"
lacks "Selected:"
has "Done."
check

run "no pixel within 400 to 800 nm" BRISATEC_PIXELS=2 BRISATEC_START_NM=300 BRISATEC_END_NM=900
has "Error: set_selected_range failed, code="
lacks "Done."
lacks "left open"
check

run "integration time rejected" BRISATEC_MAX_INTEGRATION_US=20000
has "Error: set_integration_time failed, code="
lacks "Index"
lacks "left open"
check

echo "$passed passed, $failed failed"
((failed == 0))
