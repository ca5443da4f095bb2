/*
 * Stand-in for a serial port's modem lines on a pseudo-terminal. Mono's SerialPort.Open reads
 * and sets the modem lines (TIOCMGET, TIOCMSET), which a pty refuses with ENOTTY, so the port
 * cannot open. Preloaded (LD_PRELOAD=bin/libptyserial.so) when the program talks to the device
 * stand-in (stubs/DeviceStandIn.cs): where the real ioctl answers ENOTTY, TIOCMGET reports no
 * modem lines set and TIOCMSET succeeds, as on a serial port without modem lines. Every other
 * call is passed on unchanged.
 */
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
	int ret;

	va_start(args, request);
	arg = va_arg(args, void *);
	va_end(args);

	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
	ret = real_ioctl(fd, request, arg);
	if (ret == -1 && errno == ENOTTY) {
		if (request == TIOCMGET) {
			*(int *)arg = 0;
			return 0;
		}
		if (request == TIOCMSET)
			return 0;
	}
	return ret;
}
