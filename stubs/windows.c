/*
 * Stand-in for winusb.dll, setupapi.dll, kernel32.dll and msvcrt.dll, and for the Velvomex device
 * behind them, so that BrameLio runs without Windows. stubs/stubs.targets builds it into one shared
 * library that the program finds under the four names. Only the functions BrameLio calls are here;
 * malloc and free are the C library's own, found through this library's link to it.
 *
 * The device is attached while the text file that the environment variable VELVOMEX_DEVICE names
 * exists. It answers the packets described at VelvomexDevice.SendCommand: to the parameter request
 * it sends the file as it stands (one parameter a line, as in stubs/device.txt).
 */
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

enum { FREE, FILE_HANDLE, WINUSB_HANDLE };

/* A handle is its index here plus 1. A WinUSB handle works on the file handle `file`, and holds
   the answer that its IN pipe gives next. */
static struct handle {
    int kind, fd;
    struct handle *file;
    unsigned length;
    unsigned char answer[4096];
} handles[16];

static void *take(int kind)
{
    for (int i = 0; i < 16; i++)
        if (handles[i].kind == FREE) {
            handles[i].kind = kind;
            handles[i].length = 0;
            return (void *)(uintptr_t)(i + 1);
        }
    return NULL;
}

static struct handle *find(void *handle, int kind)
{
    uintptr_t i = (uintptr_t)handle - 1;
    return i < 16 && handles[i].kind == kind ? &handles[i] : NULL;
}

/* The device information set is the device file's path while that file exists, else empty. */
void *SetupDiGetClassDevs(const void *guid, const uint16_t *enumerator, void *parent, unsigned flags)
{
    const char *path = getenv("VELVOMEX_DEVICE");
    return strdup(path && access(path, F_OK) == 0 ? path : "");
}

int SetupDiEnumDeviceInterfaces(char *set, void *info, const void *guid, unsigned index, void *data)
{
    return index == 0 && *set;
}

/* The detail is cbSize (4 bytes) followed by the path in UTF-16, each byte widened. */
int SetupDiGetDeviceInterfaceDetail(char *set, void *data, uint32_t *detail, unsigned size, unsigned *required, void *info)
{
    size_t n = strlen(set) + 1;
    if (required)
        *required = 4 + 2 * n;
    if (!detail || size < 4 + 2 * n)
        return 0;
    for (size_t i = 0; i < n; i++)
        ((uint16_t *)(detail + 1))[i] = (unsigned char)set[i];
    return 1;
}

int SetupDiDestroyDeviceInfoList(char *set)
{
    free(set);
    return 1;
}

void *CreateFileW(const uint16_t *name, unsigned access, unsigned share, void *security, unsigned creation, unsigned flags, void *template)
{
    char path[4096];
    size_t n = 0;
    for (; name[n] && n < sizeof path - 1; n++)
        path[n] = (char)name[n];
    path[n] = 0;
    int fd = open(path, O_RDONLY);
    void *handle = fd < 0 ? NULL : take(FILE_HANDLE);
    if (!handle) {
        if (fd >= 0)
            close(fd);
        return (void *)(intptr_t)-1; /* INVALID_HANDLE_VALUE */
    }
    find(handle, FILE_HANDLE)->fd = fd;
    return handle;
}

int CloseHandle(void *handle)
{
    struct handle *h = find(handle, FILE_HANDLE);
    if (!h)
        return 0;
    close(h->fd);
    h->kind = FREE;
    return 1;
}

int WinUsb_Initialize(void *device, void **usb)
{
    struct handle *file = find(device, FILE_HANDLE);
    if (!file || !(*usb = take(WINUSB_HANDLE)))
        return 0;
    find(*usb, WINUSB_HANDLE)->file = file;
    return 1;
}

int WinUsb_Free(void *usb)
{
    struct handle *h = find(usb, WINUSB_HANDLE);
    if (!h)
        return 0;
    h->kind = FREE;
    return 1;
}

/* The device takes {code, option} on pipe 0x01 and echoes the code if it knows the command, else 0. */
int WinUsb_WritePipe(void *usb, unsigned char pipe, const unsigned char *buffer, unsigned length, unsigned *done, void *overlapped)
{
    struct handle *h = find(usb, WINUSB_HANDLE);
    if (!h || h->file->kind != FILE_HANDLE || pipe != 0x01 || length < 2)
        return 0;
    unsigned char code = buffer[0], option = buffer[1];
    h->answer[0] = code;
    h->length = 1;
    if (code == 0x01) {
        ssize_t n = pread(h->file->fd, h->answer + 1, sizeof h->answer - 1, 0);
        if (n < 0)
            return 0;
        h->length += n;
    } else if (!(code == 0x02 && option <= 2) && !(code == 0x03 && option <= 1))
        h->answer[0] = 0;
    *done = length;
    return 1;
}

int WinUsb_ReadPipe(void *usb, unsigned char pipe, unsigned char *buffer, unsigned size, unsigned *done, void *overlapped)
{
    struct handle *h = find(usb, WINUSB_HANDLE);
    if (!h || pipe != 0x81 || !h->length)
        return 0;
    *done = h->length < size ? h->length : size;
    memcpy(buffer, h->answer, *done);
    h->length = 0;
    return 1;
}
