/*
 * A stand-in for the pseudo-terminal fix that Mono 6.12 has and Debian 12's Mono 6.8 lacks
 * (mono/mono#21203): System.IO.Ports.SerialPort.Open sets DTR, Mono's helper asks the port for
 * its modem lines (ioctl TIOCMGET), and a Linux pseudo-terminal, having none, answers ENOTTY, so
 * the port never opens. Preloaded into the test run, this answers such a request on a terminal
 * as a port whose modem lines are all off and ignores changes to them, as Mono 6.12 does; every
 * other ioctl goes through untouched. It lets the serial test drive a pty made by socat:
 *
 *     gcc -shared -fPIC -o /tmp/pty-modem-lines.so stubs/mono-pty/pty-modem-lines.c -ldl
 *     LD_PRELOAD=/tmp/pty-modem-lines.so xvfb-run -a dotnet test tests/Tests.csproj
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real)(int, unsigned long, ...);
	va_list args;
	void *arg;
	int result;

	if (!real)
		real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	va_start(args, request);
	arg = va_arg(args, void *);
	va_end(args);

	result = real(fd, request, arg);
	if (result == -1 && errno == ENOTTY && isatty(fd) &&
		(request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
	{
		if (request == TIOCMGET)
			*(int *)arg = 0;
		return 0;
	}
	return result;
}
