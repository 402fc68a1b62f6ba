/*
 * Stand-in for the getpeereid export of Mono's native MonoPosixHelper library (macOS has getpeereid
 * in libc; Linux does not): the effective uid and gid of the process at the other end of a connected
 * Unix domain socket, read with Linux's SO_PEERCRED. Returns 0, or -1 with errno set.
 * Called by DomainSocketServer's [DllImport("MonoPosixHelper")] getpeereid(int, out int, out int).
 */
#define _GNU_SOURCE
#include <sys/types.h>
#include <sys/socket.h>

int getpeereid(int fd, uid_t *euid, gid_t *egid)
{
	struct ucred cred;
	socklen_t len = sizeof(cred);

	if (getsockopt(fd, SOL_SOCKET, SO_PEERCRED, &cred, &len) != 0)
		return -1;
	*euid = cred.uid;
	*egid = cred.gid;
	return 0;
}
