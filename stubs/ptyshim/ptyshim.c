/*
 * Stand-in for a real serial adapter's modem lines, for runs here only.
 * Mono's SerialPort reads and sets the modem lines (DTR, RTS...) when it opens a port; a
 * pseudo-terminal has none and answers "Inappropriate ioctl for device". Loaded with
 * LD_PRELOAD, this library lets those calls succeed on a pseudo-terminal (no line is set).
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int nFd, unsigned long nRequest, ...)
{
    static int (*pRealIoctl)(int, unsigned long, void *) = 0;
    va_list args;
    void *pArg;
    int nResult;

    va_start(args, nRequest);
    pArg = va_arg(args, void *);
    va_end(args);
    if (!pRealIoctl)
        pRealIoctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    nResult = pRealIoctl(nFd, nRequest, pArg);
    if (nResult < 0 && errno == ENOTTY &&
        (nRequest == TIOCMGET || nRequest == TIOCMSET || nRequest == TIOCMBIS || nRequest == TIOCMBIC))
    {
        if (nRequest == TIOCMGET && pArg)
            *(int *)pArg = 0;
        errno = 0;
        return 0;
    }
    return nResult;
}
