/*
 * Stand-in for the modem control lines of a serial port, on a pseudo-terminal, which has none.
 * Loaded with LD_PRELOAD, it answers TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC where the real
 * ioctl fails with ENOTTY, keeping DTR and RTS for each port, wired like a loopback plug: CTS
 * follows RTS, DSR and CD follow DTR. Every other call passes through unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>

#define MAX_PORTS 16

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct { dev_t port; int lines; } ports[MAX_PORTS];
static int portCount = 0;

/* The DTR and RTS kept for a port, by its device number, or NULL when no room is left. Call with the lock held. */
static int *linesOf(dev_t port)
{
    for (int i = 0; i < portCount; i++)
        if (ports[i].port == port)
            return &ports[i].lines;
    if (portCount == MAX_PORTS)
        return NULL;
    ports[portCount].port = port;
    ports[portCount].lines = 0;
    return &ports[portCount++].lines;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*realIoctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *argument = va_arg(args, void *);
    va_end(args);
    if (realIoctl == NULL)
        realIoctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = realIoctl(fd, request, argument);
    struct stat status;
    if (result != -1 || errno != ENOTTY
        || (request != TIOCMGET && request != TIOCMSET && request != TIOCMBIS && request != TIOCMBIC)
        || fstat(fd, &status) != 0 || !S_ISCHR(status.st_mode))
        return result;

    pthread_mutex_lock(&lock);
    int *lines = linesOf(status.st_rdev);
    if (lines != NULL)
    {
        int given = *(int *)argument & (TIOCM_DTR | TIOCM_RTS);
        if (request == TIOCMGET)
            *(int *)argument = *lines | (*lines & TIOCM_RTS ? TIOCM_CTS : 0)
                | (*lines & TIOCM_DTR ? TIOCM_DSR | TIOCM_CD : 0);
        else if (request == TIOCMSET)
            *lines = given;
        else if (request == TIOCMBIS)
            *lines |= given;
        else
            *lines &= ~given;
        result = 0;
    }
    pthread_mutex_unlock(&lock);
    return result;
}
