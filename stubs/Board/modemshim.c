/* Stands in for the modem-control lines of a board's USB serial port, for the board stand-in's
 * pseudo-terminal (see Program.cs). System.IO.Ports (.NET and Mono) sets DTR when it opens a port,
 * and a pseudo-terminal refuses TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC with ENOTTY. Preloaded
 * (LD_PRELOAD), this answers those four on a pseudo-terminal and passes every other call to the
 * real ioctl. Build: gcc -shared -fPIC -o stubs/Board/libmodemshim.so stubs/Board/modemshim.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

/* The lines as last set; they read back as set. */
static int modem_lines = TIOCM_DTR | TIOCM_RTS;

static int is_pseudo_terminal(int fd)
{
    struct stat st;
    /* Linux numbers pseudo-terminal slaves with majors 136 to 143. */
    return fstat(fd, &st) == 0 && S_ISCHR(st.st_mode) && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *argument = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int is_modem = request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC;
    if (!is_modem || !is_pseudo_terminal(fd))
        return real_ioctl(fd, request, argument);

    int *lines = argument;
    if (request == TIOCMGET) *lines = modem_lines;
    else if (request == TIOCMSET) modem_lines = *lines;
    else if (request == TIOCMBIS) modem_lines |= *lines;
    else modem_lines &= ~*lines;
    errno = 0;
    return 0;
}
