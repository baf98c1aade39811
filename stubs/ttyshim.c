/*
 * Stand-in support for stubs/cardreader_stub.py: loaded with LD_PRELOAD, so that Mono's
 * SerialPort can open the stand-in's pseudo-terminal as a port.  SerialPort.Open sets DTR and
 * RTS through TIOCMGET and TIOCMSET, which a pseudo-terminal refuses with ENOTTY where a COM port
 * takes them.  Only those two requests, and only when the terminal refuses them, are answered
 * here, as a port with no lines raised would; every other call goes through unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int rc;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    rc = real_ioctl(fd, request, arg);
    if (rc == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return rc;
}
