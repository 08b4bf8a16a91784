/* Stand-in for Windows' wsock32.dll (Mono loads it as libwsock32.so): only WSAGetLastError, which the
   library's error paths call after a short receive or a failed send. It answers the calling thread's
   last system error number. */
#include <errno.h>

int WSAGetLastError(void)
{
	return errno;
}
