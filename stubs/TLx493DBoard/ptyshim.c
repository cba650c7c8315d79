/* Stands in for the board's USB serial driver where the board is a pty (see board.sh): Mono's
 * SerialPort sets the modem lines and, for rates of 256000 and up, a custom divisor, which a pty
 * refuses. Loaded with LD_PRELOAD, this answers those requests for a pty and passes every other
 * ioctl to the real one. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <linux/serial.h>

static int is_pty(int fd)
{
    struct stat st;
    /* pty slaves (/dev/pts/N) have majors 136..143 */
    return fstat(fd, &st) == 0 && S_ISCHR(st.st_mode) && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);

    switch (request)
    {
    case TIOCMGET:
    case TIOCMBIS:
    case TIOCMBIC:
    case TIOCMSET:
    case TIOCGSERIAL:
    case TIOCSSERIAL:
        if (!is_pty(fd))
            break;
        if (request == TIOCMGET)
            *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        if (request == TIOCGSERIAL)
        {
            memset(arg, 0, sizeof(struct serial_struct));
            /* the caller divides by the rate, so it must not be 0 */
            ((struct serial_struct *)arg)->baud_base = 24000000;
        }
        return 0;
    }
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    return real_ioctl(fd, request, arg);
}
