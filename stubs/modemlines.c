/* Stand-in for a USB serial port's modem lines, loaded with LD_PRELOAD. A pseudo-terminal,
 * which stands in for the port here, refuses the modem-line ioctls with ENOTTY; this library
 * answers TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC then from lines it keeps itself, so that
 * SerialPort can open the port with DTR on. Every other ioctl goes through untouched.
 * Build: gcc -shared -fPIC -o modemlines.so modemlines.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    int *arg = va_arg(ap, int *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result != -1 || errno != ENOTTY)
        return result;
    switch (request) {
    case TIOCMGET: *arg = lines; return 0;
    case TIOCMSET: lines = *arg; return 0;
    case TIOCMBIS: lines |= *arg; return 0;
    case TIOCMBIC: lines &= ~*arg; return 0;
    }
    return result;
}
