/* Stand-in helper (not instrument code): LD_PRELOAD shim for Mono's SerialPort on a pseudo-terminal.
   Mono's serial helper accepts only EINVAL when the modem-line ioctls fail on a pty; newer kernels
   answer ENOTTY, so SerialPort.Open() throws. This makes those four ioctls succeed on a pty (no
   modem lines: TIOCMGET reads 0). Build: gcc -shared -fPIC -o ptyshim.so ptyshim.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *)) dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && (errno == ENOTTY || errno == EINVAL) &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET && arg)
            *(int *) arg = 0;
        return 0;
    }
    return result;
}
