/*
 * Stand-in for the spectrometer's native library BrisatecDirect.dll and the device behind it.
 * It simulates one kind of spectrometer so that the program runs where the real one can't be had.
 * Settings from the environment: BRISATEC_DEVICES (attached devices, default 1),
 * BRISATEC_PIXELS (pixel count, default 2048), BRISATEC_START_NM and BRISATEC_END_NM
 * (full wavelength range, default 340 and 1020), BRISATEC_MAX_INTEGRATION_US (longest
 * integration time accepted, default 10000000).
 * A device still open when the program exits is reported on stderr.
 * Built as BrisatecDirect.dll.so beside the program, the name under which .NET on Linux finds it.
 */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SUCCESS 0
#define ERROR_NO_DEVICE 1
#define ERROR_NOT_OPEN 2
#define ERROR_INVALID_ARGUMENT 3

#define MIN_INTEGRATION_US 1000u
#define DARK_COUNTS 500.0
#define COUNTS_PER_MS 1000.0

typedef struct {
    int protocol;
    unsigned int capabilities;
    char protocol_name[32];
    char model[32];
    char serial_number[32];
    char hardware_version[64];
} BrisatecDirectDeviceInfo;

typedef struct {
    double request_start_nm;
    double request_end_nm;
    double actual_start_nm;
    double actual_end_nm;
    unsigned short start_pixel;
    unsigned short end_pixel;
    unsigned short count;
} BrisatecDirectSelectedWavelengthRange;

static int open_index = -1;
static unsigned int integration_us = 10000;
static BrisatecDirectSelectedWavelengthRange selected;

static double setting(const char *name, double fallback)
{
    const char *value = getenv(name);
    return value && *value ? atof(value) : fallback;
}

static int pixels(void) { return (int)setting("BRISATEC_PIXELS", 2048); }
static double start_nm(void) { return setting("BRISATEC_START_NM", 340); }
static double end_nm(void) { return setting("BRISATEC_END_NM", 1020); }

static double wavelength(int pixel)
{
    int n = pixels();
    return n > 1 ? start_nm() + (end_nm() - start_nm()) * pixel / (n - 1) : start_nm();
}

static int limit(int max_len)
{
    return max_len < pixels() ? max_len : pixels();
}

int brisatec_direct_scan_devices(void)
{
    return (int)setting("BRISATEC_DEVICES", 1);
}

int brisatec_direct_open_device(int index)
{
    if (index < 0 || index >= brisatec_direct_scan_devices())
        return ERROR_NO_DEVICE;
    open_index = index;
    return SUCCESS;
}

void brisatec_direct_close_device(void)
{
    open_index = -1;
}

__attribute__((destructor)) static void report_left_open(void)
{
    if (open_index >= 0)
        fprintf(stderr, "device %d left open\n", open_index);
}

int brisatec_direct_get_device_info(BrisatecDirectDeviceInfo *info)
{
    if (open_index < 0)
        return ERROR_NOT_OPEN;
    memset(info, 0, sizeof *info);
    info->protocol = 1;
    strcpy(info->protocol_name, "USB");
    strcpy(info->model, "SIM-SPEC");
    snprintf(info->serial_number, sizeof info->serial_number, "SIM%05d", open_index + 1);
    strcpy(info->hardware_version, "1.0");
    return SUCCESS;
}

int brisatec_direct_get_wavelength_count(unsigned short *count)
{
    if (open_index < 0)
        return ERROR_NOT_OPEN;
    *count = (unsigned short)pixels();
    return SUCCESS;
}

int brisatec_direct_get_full_wavelength_range(double *start, double *end)
{
    if (open_index < 0)
        return ERROR_NOT_OPEN;
    *start = start_nm();
    *end = end_nm();
    return SUCCESS;
}

int brisatec_direct_get_full_wavelength_data(double *buffer, int max_len)
{
    if (open_index < 0)
        return ERROR_NOT_OPEN;
    for (int i = 0; i < limit(max_len); i++)
        buffer[i] = wavelength(i);
    return SUCCESS;
}

int brisatec_direct_get_full_spectrum_data(unsigned short *buffer, int max_len)
{
    if (open_index < 0)
        return ERROR_NOT_OPEN;
    for (int i = 0; i < limit(max_len); i++) {
        /* A lamp-like bell around 600 nm that grows with the integration time, on a dark level. */
        double shape = exp(-pow((wavelength(i) - 600.0) / 200.0, 2));
        double counts = DARK_COUNTS + COUNTS_PER_MS * integration_us / 1000.0 * shape;
        buffer[i] = counts > 65535 ? 65535 : (unsigned short)counts;
    }
    return SUCCESS;
}

int brisatec_direct_set_integration_time(unsigned int us)
{
    if (open_index < 0)
        return ERROR_NOT_OPEN;
    if (us < MIN_INTEGRATION_US || us > setting("BRISATEC_MAX_INTEGRATION_US", 10000000))
        return ERROR_INVALID_ARGUMENT;
    integration_us = us;
    return SUCCESS;
}

int brisatec_direct_get_integration_time(unsigned int *us)
{
    if (open_index < 0)
        return ERROR_NOT_OPEN;
    *us = integration_us;
    return SUCCESS;
}

int brisatec_direct_set_selected_wavelength_range(double start, double end)
{
    int first = -1, last = -1;
    if (open_index < 0)
        return ERROR_NOT_OPEN;
    if (!(start < end))
        return ERROR_INVALID_ARGUMENT;
    for (int i = 0; i < pixels(); i++) {
        if (first < 0 && wavelength(i) >= start)
            first = i;
        if (wavelength(i) <= end)
            last = i;
    }
    if (first < 0 || last < first)
        return ERROR_INVALID_ARGUMENT;
    selected.request_start_nm = start;
    selected.request_end_nm = end;
    selected.actual_start_nm = wavelength(first);
    selected.actual_end_nm = wavelength(last);
    selected.start_pixel = (unsigned short)first;
    selected.end_pixel = (unsigned short)last;
    selected.count = (unsigned short)(last - first + 1);
    return SUCCESS;
}

int brisatec_direct_get_selected_wavelength_range(BrisatecDirectSelectedWavelengthRange *range)
{
    if (open_index < 0)
        return ERROR_NOT_OPEN;
    *range = selected;
    return SUCCESS;
}
