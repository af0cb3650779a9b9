BUILD = build

.PHONY: all test run clean

all: $(BUILD)/BrisatecDirectDemo.dll $(BUILD)/BrisatecDirect.dll.so

$(BUILD)/BrisatecDirectDemo.dll: src/BrisatecDirectDemo.cs src/BrisatecDirectDemo.csproj
	dotnet build src/BrisatecDirectDemo.csproj -nologo -o $(BUILD)

$(BUILD)/BrisatecDirect.dll.so: stubs/BrisatecDirect.c
	mkdir -p $(BUILD)
	cc -shared -fPIC -O2 -o $@ $< -lm

test: all
	bash tests/run.sh

run: all
	dotnet $(BUILD)/BrisatecDirectDemo.dll

clean:
	rm -rf $(BUILD) src/bin src/obj
