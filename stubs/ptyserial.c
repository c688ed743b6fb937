/*
 * Stand-in helper: an LD_PRELOAD library for running the programs on the
 * pseudo-terminals of the device stand-ins (DeviceStandIn).  Mono's
 * SerialPort reads and sets the modem lines with ioctl TIOCMGET/TIOCMSET,
 * which a pseudo-terminal refuses with ENOTTY.  Only those two calls are
 * made to succeed (TIOCMGET reporting no line set); every other ioctl and
 * every other failure passes through unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, void *);
	va_list ap;
	void *arg;
	int r;

	va_start(ap, request);
	arg = va_arg(ap, void *);
	va_end(ap);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
	r = real_ioctl(fd, request, arg);
	if (r == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET)) {
		if (request == TIOCMGET)
			*(int *)arg = 0;
		return 0;
	}
	return r;
}
