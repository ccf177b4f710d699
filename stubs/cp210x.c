/* Stand-in for Silicon Labs' CP210xManufacturing.dll and CP210xRuntime.dll, and for kernel32.dll's CreateFile, on
 * machines without the CP210x USB-to-serial bridge and its Windows drivers. The build compiles this file into shared
 * objects under those three names beside the assemblies that load them. Only the calls that LibCommCP210x makes are here.
 * The attached devices are the lines of CP210xDevices.txt in the working directory, one a line:
 *     VID PID SERIAL PRODUCT STRING        (VID and PID in hex)
 * No file, no device. Strings are UTF-16 unless ConvertToASCII is set, as the real DLL writes them.
 * CreateFile opens the named port (less its \\.\ prefix) in the working directory; its handle is the file descriptor. */
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

#define CP210x_SUCCESS 0x00
#define CP210x_INVALID_HANDLE 0x01
#define CP210x_DEVICE_NOT_FOUND 0xFF
/* A CP210x_Open handle is DEVICE_HANDLE plus the device's index, apart from any file descriptor */
#define DEVICE_HANDLE 0x10000

typedef struct {
    unsigned int vid, pid;
    char serial[64], product[128];
} device;

/* Reads the device at index into d; with no d, counts the devices */
static int read_devices(intptr_t index, device *d) {
    FILE *file = fopen("CP210xDevices.txt", "r");
    char line[256];
    int count = 0, end;
    if (!file)
        return 0;
    while (fgets(line, sizeof line, file)) {
        device read;
        end = 0;
        if (sscanf(line, "%x %x %63s %n", &read.vid, &read.pid, read.serial, &end) < 3)
            continue;
        line[strcspn(line, "\r\n")] = 0;
        snprintf(read.product, sizeof read.product, "%s", end ? line + end : "");
        if (d && count == index) {
            *d = read;
            fclose(file);
            return 1;
        }
        count++;
    }
    fclose(file);
    return d ? 0 : count;
}

static int is_device(intptr_t handle) {
    return handle >= DEVICE_HANDLE && handle < 2 * DEVICE_HANDLE;
}

static int opened(void *handle, device *d) {
    return is_device((intptr_t)handle) && read_devices((intptr_t)handle - DEVICE_HANDLE, d);
}

static void put_string(const char *text, void *out, uint8_t *length, int ascii) {
    size_t i = 0;
    for (; text[i]; i++) {
        if (ascii)
            ((char *)out)[i] = text[i];
        else
            ((uint16_t *)out)[i] = (unsigned char)text[i];
    }
    if (ascii)
        ((char *)out)[i] = 0;
    else
        ((uint16_t *)out)[i] = 0;
    *length = (uint8_t)i;
}

int CP210x_GetNumDevices(uint32_t *count) {
    *count = read_devices(0, NULL);
    return CP210x_SUCCESS;
}

int CP210x_Open(uint32_t index, void **handle) {
    device d;
    if (!read_devices(index, &d))
        return CP210x_DEVICE_NOT_FOUND;
    *handle = (void *)(intptr_t)(DEVICE_HANDLE + index);
    return CP210x_SUCCESS;
}

/* Closes a device, or a port that CreateFile opened */
int CP210x_Close(void *handle) {
    intptr_t h = (intptr_t)handle;
    if (is_device(h) || (h >= 0 && close((int)h) == 0))
        return CP210x_SUCCESS;
    return CP210x_INVALID_HANDLE;
}

int CP210x_GetDeviceVid(void *handle, uint16_t *vid) {
    device d;
    if (!opened(handle, &d))
        return CP210x_INVALID_HANDLE;
    *vid = (uint16_t)d.vid;
    return CP210x_SUCCESS;
}

int CP210x_GetDevicePid(void *handle, uint16_t *pid) {
    device d;
    if (!opened(handle, &d))
        return CP210x_INVALID_HANDLE;
    *pid = (uint16_t)d.pid;
    return CP210x_SUCCESS;
}

/* The bridge's default configuration: 100 mA, in units of 2 mA */
int CP210x_GetMaxPower(void *handle, uint8_t *power) {
    device d;
    if (!opened(handle, &d))
        return CP210x_INVALID_HANDLE;
    *power = 0x32;
    return CP210x_SUCCESS;
}

int CP210x_GetDeviceProductString(void *handle, void *product, uint8_t *length, int convertToAscii) {
    device d;
    if (!opened(handle, &d))
        return CP210x_INVALID_HANDLE;
    put_string(d.product, product, length, convertToAscii);
    return CP210x_SUCCESS;
}

int CP210x_GetDeviceSerialNumber(void *handle, void *serial, uint8_t *length, int convertToAscii) {
    device d;
    if (!opened(handle, &d))
        return CP210x_INVALID_HANDLE;
    put_string(d.serial, serial, length, convertToAscii);
    return CP210x_SUCCESS;
}

/* kernel32's CreateFile for a port "\\.\COMn": INVALID_HANDLE_VALUE (-1) when it isn't there */
void *CreateFile(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t disposition,
                 uint32_t flags, void *templateFile) {
    char path[256];
    size_t i = 0;
    if (name[0] == '\\' && name[1] == '\\' && name[2] == '.' && name[3] == '\\')
        name += 4;
    for (; name[i] && i < sizeof path - 1; i++)
        path[i] = (char)name[i];
    path[i] = 0;
    return (void *)(intptr_t)open(path, O_RDWR | O_NOCTTY | O_NONBLOCK);
}

/* Sets the GPIO latch of the bridge behind a port that CreateFile opened */
int CP210xRT_WriteLatch(void *handle, uint16_t mask, uint16_t latch) {
    intptr_t h = (intptr_t)handle;
    if (h < 0 || is_device(h) || fcntl((int)h, F_GETFD) == -1)
        return CP210x_INVALID_HANDLE;
    return CP210x_SUCCESS;
}
