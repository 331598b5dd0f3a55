/*
 * Stand-in for a serial port's modem-control lines, preloaded with LD_PRELOAD so that Mono's
 * SerialPort can open a pseudo-terminal: Open sets RTS with TIOCMGET/TIOCMSET, which a pty refuses
 * with ENOTTY. Only where the real ioctl fails so for TIOCMGET, TIOCMSET, TIOCMBIS or TIOCMBIC does
 * this answer 0 (TIOCMGET: no lines set); everything else is the real ioctl's answer.
 * Build: gcc -shared -fPIC -o ptyioctl.so ptyioctl.c -ldl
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
    int r;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    r = real_ioctl(fd, request, arg);
    if (r == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return r;
}
