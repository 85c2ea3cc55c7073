/*
 * Stand-in piece (not part of the program): an LD_PRELOAD library that lets Mono's SerialPort open a
 * pseudo-terminal, such as the one stubs/scanner.py serves. Mono sets DTR and RTS with the modem-line
 * ioctls, which a pty refuses with ENOTTY; those requests are answered with success here.
 * Build: gcc -shared -fPIC -o ptyshim.so stubs/ptyshim.c -ldl   Use: LD_PRELOAD=$PWD/ptyshim.so mono ...
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *argument = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, argument);
    if (result == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)argument = 0;
        return 0;
    }
    return result;
}
