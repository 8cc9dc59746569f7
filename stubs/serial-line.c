/*
 * Stand-in for a real serial line's modem-control wires (RTS, DTR and the rest), preloaded into
 * the tests with LD_PRELOAD. A pseudo-terminal from socat, the stand-in cable, has no such lines
 * and refuses their ioctls, so SerialPort could not set RtsEnable and DtrEnable as Comm.OpenPort
 * does. Here TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC succeed on a pseudo-terminal, TIOCMGET
 * reporting no line set; every other call goes on as it is.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, void *);
	va_list args;

	va_start(args, request);
	void *arg = va_arg(args, void *);
	va_end(args);

	if (real_ioctl == NULL)
	{
		real_ioctl = (int (*)(int, unsigned long, void *)) dlsym(RTLD_NEXT, "ioctl");
	}

	int result = real_ioctl(fd, request, arg);
	char *name;

	if (result < 0 && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)
		&& (name = ttyname(fd)) != NULL && strncmp(name, "/dev/pts/", 9) == 0)
	{
		if (request == TIOCMGET)
		{
			*(int *) arg = 0;
		}
		result = 0;
	}
	return result;
}
