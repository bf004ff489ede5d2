/*
 * Modem-line shim, preloaded for the tests with LD_PRELOAD: not part of the program.
 * Mono's SerialPort.Open sets DTR and RTS with the TIOCM* ioctls, which a Linux pseudo-terminal
 * refuses with ENOTTY, so Open would throw on one. Where the device answers ENOTTY to those four
 * requests, this reports success (and no lines set), so the tests can use a socat pair as a port.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*realIoctl)(int, unsigned long, void *);
    va_list arguments;
    va_start(arguments, request);
    void *argument = va_arg(arguments, void *);
    va_end(arguments);

    if (!realIoctl)
        realIoctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    int result = realIoctl(fd, request, argument);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)argument = 0;
        return 0;
    }
    return result;
}
