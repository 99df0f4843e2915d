/* Заглушка (stand-in) модемных линий COM-порта для псевдотерминала: подгружается через LD_PRELOAD.
 * Mono при открытии SerialPort выставляет DTR и RTS, а псевдотерминал такие ioctl отвергает.
 * Здесь TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC на псевдотерминале отвечают успехом, остальное идёт в libc. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);

    if (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)
    {
        char name[64];
        if (ttyname_r(fd, name, sizeof(name)) == 0 && strncmp(name, "/dev/pts/", 9) == 0)
        {
            if (request == TIOCMGET)
                *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR;
            return 0;
        }
    }
    if (real_ioctl == NULL)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    return real_ioctl(fd, request, arg);
}
