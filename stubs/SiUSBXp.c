/*
 * Stand-in for the vendor's USBXpress DLL (SiUSBXp.dll) and the cradles on the USB bus,
 * built by the build into libSiUSBXp.so, where Mono finds it for DllImport("SiUSBXp.dll").
 * Only the SI_* functions that USBXpress reaches from CustomPort are exported.
 *
 * The bus is read once from SIUSBXP_DEVICES: comma-separated entries, each a serial number
 * (a cradle: vendor 10C4, product 8213) or VID:PID:SERIAL in hex. Each device is wired as a
 * loopback plug: bytes written come back to be read, CTS follows RTS, DSR and DCD follow DTR.
 * The DLL reports version 3.0; the driver reports the same major number unless
 * SIUSBXP_DRIVER_VERSION names another.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum
{
    SI_SUCCESS = 0x00,
    SI_INVALID_HANDLE = 0x01,
    SI_INVALID_PARAMETER = 0x06,
    SI_DEVICE_IO_FAILED = 0x08,
    SI_INVALID_BAUDRATE = 0x09,
    SI_DEVICE_NOT_FOUND = 0xFF
};
enum { SI_RX_EMPTY = 0x00, SI_RX_READY = 0x02 };
enum { SI_RETURN_SERIAL_NUMBER = 0, SI_RETURN_VID = 3, SI_RETURN_PID = 4 };
enum { SI_HELD_ACTIVE = 0x01 };
enum { DTR = 0x01, RTS = 0x02, CTS = 0x10, DSR = 0x20, DCD = 0x80 };

#define MAX_DEVICES 16
#define QUEUE_SIZE 65536
#define DLL_MAJOR 3

struct device
{
    unsigned vendor, product;
    char serial[64];
    intptr_t handle; /* 0 while closed */
    uint8_t lines; /* DTR and RTS as driven by SI_SetFlowControl */
    size_t queued;
    uint8_t queue[QUEUE_SIZE];
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct device devices[MAX_DEVICES];
static int deviceCount = -1; /* -1 until the bus is read */
static intptr_t lastHandle = 0;
static uint32_t readTimeout = 0xFFFFFFFF, writeTimeout = 0xFFFFFFFF;

/* Reads SIUSBXP_DEVICES on first use. Call with the lock held. */
static void scanBus(void)
{
    if (deviceCount >= 0)
        return;
    deviceCount = 0;
    const char *text = getenv("SIUSBXP_DEVICES");
    if (text == NULL)
        return;
    char *list = strdup(text), *rest = NULL;
    for (char *entry = strtok_r(list, ",", &rest); entry != NULL && deviceCount < MAX_DEVICES;
         entry = strtok_r(NULL, ",", &rest))
    {
        struct device *d = &devices[deviceCount];
        memset(d, 0, sizeof *d);
        d->vendor = 0x10C4;
        d->product = 0x8213;
        if (strchr(entry, ':') == NULL)
            snprintf(d->serial, sizeof d->serial, "%s", entry);
        else if (sscanf(entry, "%x:%x:%63s", &d->vendor, &d->product, d->serial) != 3)
            continue;
        deviceCount++;
    }
    free(list);
}

/* The open device behind a handle, or NULL. Call with the lock held. */
static struct device *find(intptr_t handle)
{
    scanBus();
    for (int i = 0; i < deviceCount; i++)
        if (handle != 0 && devices[i].handle == handle)
            return &devices[i];
    return NULL;
}

int SI_GetNumDevices(int32_t *numDevices)
{
    pthread_mutex_lock(&lock);
    scanBus();
    *numDevices = deviceCount;
    pthread_mutex_unlock(&lock);
    return SI_SUCCESS;
}

int SI_GetProductString(int32_t deviceNumber, char *text, int32_t flags)
{
    int status = SI_SUCCESS;
    pthread_mutex_lock(&lock);
    scanBus();
    if (deviceNumber < 0 || deviceNumber >= deviceCount)
        status = SI_DEVICE_NOT_FOUND;
    else if (flags == SI_RETURN_SERIAL_NUMBER)
        strcpy(text, devices[deviceNumber].serial);
    else if (flags == SI_RETURN_VID)
        sprintf(text, "%04X", devices[deviceNumber].vendor);
    else if (flags == SI_RETURN_PID)
        sprintf(text, "%04X", devices[deviceNumber].product);
    else
        status = SI_INVALID_PARAMETER;
    pthread_mutex_unlock(&lock);
    return status;
}

int SI_Open(int32_t deviceNumber, intptr_t *handle)
{
    int status = SI_SUCCESS;
    pthread_mutex_lock(&lock);
    scanBus();
    if (deviceNumber < 0 || deviceNumber >= deviceCount)
        status = SI_DEVICE_NOT_FOUND;
    else if (devices[deviceNumber].handle != 0)
        status = SI_DEVICE_IO_FAILED;
    else
    {
        devices[deviceNumber].handle = ++lastHandle; /* counts up from 1, so never 0 or -1 */
        devices[deviceNumber].queued = 0;
        devices[deviceNumber].lines = 0;
        *handle = lastHandle;
    }
    pthread_mutex_unlock(&lock);
    return status;
}

int SI_Close(intptr_t handle)
{
    pthread_mutex_lock(&lock);
    struct device *d = find(handle);
    if (d != NULL)
        d->handle = 0;
    pthread_mutex_unlock(&lock);
    return d != NULL ? SI_SUCCESS : SI_INVALID_HANDLE;
}

int SI_GetDLLVersion(int32_t *high, int32_t *low)
{
    *high = DLL_MAJOR << 16;
    *low = 0;
    return SI_SUCCESS;
}

int SI_GetDriverVersion(int32_t *high, int32_t *low)
{
    const char *major = getenv("SIUSBXP_DRIVER_VERSION");
    *high = (major != NULL ? atoi(major) : DLL_MAJOR) << 16;
    *low = 0;
    return SI_SUCCESS;
}

int SI_Read(intptr_t handle, uint8_t *buffer, int32_t count, int32_t *bytesReturned, void *overlapped)
{
    (void)overlapped;
    pthread_mutex_lock(&lock);
    struct device *d = find(handle);
    if (d != NULL)
    {
        size_t n = count < 0 ? 0 : (size_t)count < d->queued ? (size_t)count : d->queued;
        memcpy(buffer, d->queue, n);
        memmove(d->queue, d->queue + n, d->queued - n);
        d->queued -= n;
        *bytesReturned = (int32_t)n;
    }
    pthread_mutex_unlock(&lock);
    return d != NULL ? SI_SUCCESS : SI_INVALID_HANDLE;
}

int SI_Write(intptr_t handle, const uint8_t *buffer, int32_t count, int32_t *bytesWritten, void *overlapped)
{
    (void)overlapped;
    pthread_mutex_lock(&lock);
    struct device *d = find(handle);
    if (d != NULL)
    {
        size_t room = QUEUE_SIZE - d->queued;
        size_t n = count < 0 ? 0 : (size_t)count < room ? (size_t)count : room;
        memcpy(d->queue + d->queued, buffer, n);
        d->queued += n;
        *bytesWritten = (int32_t)n;
    }
    pthread_mutex_unlock(&lock);
    return d != NULL ? SI_SUCCESS : SI_INVALID_HANDLE;
}

int SI_CheckRXQueue(intptr_t handle, int32_t *bytesInQueue, int32_t *queueStatus)
{
    pthread_mutex_lock(&lock);
    struct device *d = find(handle);
    if (d != NULL)
    {
        *bytesInQueue = (int32_t)d->queued;
        *queueStatus = d->queued > 0 ? SI_RX_READY : SI_RX_EMPTY;
    }
    pthread_mutex_unlock(&lock);
    return d != NULL ? SI_SUCCESS : SI_INVALID_HANDLE;
}

int SI_FlushBuffers(intptr_t handle, uint8_t flushTransmit, uint8_t flushReceive)
{
    (void)flushTransmit; /* writes reach the loopback at once, so nothing waits to be sent */
    pthread_mutex_lock(&lock);
    struct device *d = find(handle);
    if (d != NULL && flushReceive)
        d->queued = 0;
    pthread_mutex_unlock(&lock);
    return d != NULL ? SI_SUCCESS : SI_INVALID_HANDLE;
}

int SI_SetBaudRate(intptr_t handle, int32_t baudRate)
{
    pthread_mutex_lock(&lock);
    struct device *d = find(handle);
    pthread_mutex_unlock(&lock);
    return d == NULL ? SI_INVALID_HANDLE
        : baudRate < 300 || baudRate > 921600 ? SI_INVALID_BAUDRATE : SI_SUCCESS;
}

int SI_SetLineControl(intptr_t handle, int16_t lineControl)
{
    (void)lineControl; /* a loopback plug has no framing to change */
    pthread_mutex_lock(&lock);
    struct device *d = find(handle);
    pthread_mutex_unlock(&lock);
    return d != NULL ? SI_SUCCESS : SI_INVALID_HANDLE;
}

int SI_SetFlowControl(intptr_t handle, uint8_t cts, uint8_t rts, uint8_t dtr, uint8_t dsr, uint8_t dcd, int32_t xonXoff)
{
    (void)cts, (void)dsr, (void)dcd, (void)xonXoff;
    pthread_mutex_lock(&lock);
    struct device *d = find(handle);
    if (d != NULL)
        d->lines = (rts == SI_HELD_ACTIVE ? RTS : 0) | (dtr == SI_HELD_ACTIVE ? DTR : 0);
    pthread_mutex_unlock(&lock);
    return d != NULL ? SI_SUCCESS : SI_INVALID_HANDLE;
}

int SI_GetModemStatus(intptr_t handle, uint8_t *modemStatus)
{
    pthread_mutex_lock(&lock);
    struct device *d = find(handle);
    if (d != NULL)
        *modemStatus = d->lines | (d->lines & RTS ? CTS : 0) | (d->lines & DTR ? DSR | DCD : 0);
    pthread_mutex_unlock(&lock);
    return d != NULL ? SI_SUCCESS : SI_INVALID_HANDLE;
}

int SI_SetTimeouts(uint32_t read, uint32_t write)
{
    pthread_mutex_lock(&lock);
    readTimeout = read;
    writeTimeout = write;
    pthread_mutex_unlock(&lock);
    return SI_SUCCESS;
}

int SI_GetTimeouts(uint32_t *read, uint32_t *write)
{
    pthread_mutex_lock(&lock);
    *read = readTimeout;
    *write = writeTimeout;
    pthread_mutex_unlock(&lock);
    return SI_SUCCESS;
}
