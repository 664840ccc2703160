/* Stands in for the line settings and modem lines of a real serial port, so that Mono's
 * SerialPort opens a pseudo-terminal (the virtual line that socat makes) as it opens a COM port.
 * Loaded with LD_PRELOAD into the program's process. A pty has no modem lines: the DTR/RTS
 * ioctls that answer ENOTTY answer success, with no lines set. A pty drops parity and stop-bit
 * flags: they are taken out before tcsetattr and the ones last set are given back by tcgetattr.
 * Build: gcc -shared -fPIC -o serialline.so serialline.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>

#define LINE_FLAGS (PARENB | PARODD | CSTOPB)

static tcflag_t line_flags;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}

int tcsetattr(int fd, int actions, const struct termios *settings)
{
    static int (*real_tcsetattr)(int, int, const struct termios *);
    if (!real_tcsetattr)
        real_tcsetattr = dlsym(RTLD_NEXT, "tcsetattr");
    struct termios copy = *settings;
    line_flags = settings->c_cflag & LINE_FLAGS;
    copy.c_cflag &= ~LINE_FLAGS;
    return real_tcsetattr(fd, actions, &copy);
}

int tcgetattr(int fd, struct termios *settings)
{
    static int (*real_tcgetattr)(int, struct termios *);
    if (!real_tcgetattr)
        real_tcgetattr = dlsym(RTLD_NEXT, "tcgetattr");
    int result = real_tcgetattr(fd, settings);
    if (result == 0)
        settings->c_cflag |= line_flags;
    return result;
}
