/* Stand-in for the serial line a pty is not: Mono 6.8 opens a serial port only when
   TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC succeed, and only when tcsetattr keeps its
   parity, which a pty drops (glibc then fails with EINVAL on every open after the first).
   Loaded with LD_PRELOAD, this answers those calls with success on a pty and passes every
   other call on. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>

static int real_ioctl(int fd, unsigned long request, void *arg)
{
	static int (*real)(int, unsigned long, void *);
	if (!real)
		real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
	return real(fd, request, arg);
}

/* Only a pty refuses the modem lines with ENOTTY. */
static int is_pty(int fd)
{
	int lines;
	return real_ioctl(fd, TIOCMGET, &lines) == -1 && errno == ENOTTY;
}

int ioctl(int fd, unsigned long request, ...)
{
	va_list list;
	va_start(list, request);
	void *arg = va_arg(list, void *);
	va_end(list);
	int result = real_ioctl(fd, request, arg);
	if (result == -1 && errno == ENOTTY &&
	    (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
		if (request == TIOCMGET)
			*(int *)arg = 0;
		return 0;
	}
	return result;
}

int tcsetattr(int fd, int actions, const struct termios *termios)
{
	static int (*real)(int, int, const struct termios *);
	if (!real)
		real = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
	int result = real(fd, actions, termios);
	if (result == -1 && errno == EINVAL && is_pty(fd))
		return 0;
	return result;
}
