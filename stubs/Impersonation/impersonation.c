/* Stand-in for the Windows token and impersonation calls that the identity checks of 025, 085 and the pipe
   library make (advapi32: OpenProcessToken, OpenThreadToken, GetTokenInformation, ImpersonateNamedPipeClient,
   RevertToSelf; kernel32: GetNamedPipeClientProcessId; ole32: CoImpersonateClient, CoRevertToSelf).
   A token stands for a user of this machine: its handle value is (uid << 2) | kind, kind 1 for a process
   (primary) token and 2 for an impersonation token. A thread impersonates by holding a token of its own.
   A pipe here is a Unix domain socket: its client is the socket's peer (SO_PEERCRED). The COM client of an
   object created in-process is this process, so CoImpersonateClient takes this process's user.
   Sessions: Mono puts every process in session 0 (Process.SessionId), so a token reports session 0.
   Built by Impersonation.csproj into libimpersonation.so; 025, 085 and the pipe library map the Windows
   DLLs to it with a Mono dllmap in their .dll.config. */
#define _GNU_SOURCE
#include <stdint.h>
#include <string.h>
#include <errno.h>
#include <unistd.h>
#include <sys/socket.h>

#define PRIMARY 1
#define IMPERSONATION 2
#define TOKEN_TYPE 8
#define TOKEN_IMPERSONATION_LEVEL 9
#define TOKEN_SESSION_ID 12
#define SECURITY_IMPERSONATION 2
#define ERROR_NO_TOKEN 1008
#define ERROR_INVALID_PARAMETER 87
#define RPC_E_NO_CONTEXT 0x800101F0u

static __thread intptr_t thread_token;

static intptr_t token_of(uid_t uid, int kind) { return ((intptr_t)uid << 2) | kind; }

int OpenProcessToken(void *process, unsigned int access, intptr_t *token)
{
    *token = token_of(getuid(), PRIMARY);
    return 1;
}

int OpenThreadToken(void *thread, unsigned int access, int open_as_self, intptr_t *token)
{
    if (!thread_token) {
        errno = ERROR_NO_TOKEN;
        return 0;
    }
    *token = thread_token;
    return 1;
}

int GetTokenInformation(intptr_t token, int information_class, void *information, unsigned int length, unsigned int *return_length)
{
    int value;
    if ((token & 3) == 0 || length < sizeof(int)) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    switch (information_class) {
    case TOKEN_TYPE: value = (token & 3) == PRIMARY ? 1 : 2; break;
    case TOKEN_IMPERSONATION_LEVEL:
        if ((token & 3) == PRIMARY) { errno = ERROR_INVALID_PARAMETER; return 0; }
        value = SECURITY_IMPERSONATION;
        break;
    case TOKEN_SESSION_ID: value = 0; break;
    default: errno = ERROR_INVALID_PARAMETER; return 0;
    }
    memcpy(information, &value, sizeof value);
    *return_length = sizeof value;
    return 1;
}

static int peer(intptr_t pipe, struct ucred *credentials)
{
    socklen_t size = sizeof *credentials;
    return getsockopt((int)pipe, SOL_SOCKET, SO_PEERCRED, credentials, &size) == 0;
}

int GetNamedPipeClientProcessId(intptr_t pipe, unsigned int *process_id)
{
    struct ucred credentials;
    if (!peer(pipe, &credentials))
        return 0;
    *process_id = (unsigned int)credentials.pid;
    return 1;
}

int ImpersonateNamedPipeClient(intptr_t pipe)
{
    struct ucred credentials;
    if (!peer(pipe, &credentials))
        return 0;
    thread_token = token_of(credentials.uid, IMPERSONATION);
    return 1;
}

int RevertToSelf(void)
{
    thread_token = 0;
    return 1;
}

unsigned int CoImpersonateClient(void)
{
    thread_token = token_of(getuid(), IMPERSONATION);
    return 0;
}

unsigned int CoRevertToSelf(void)
{
    if (!thread_token)
        return RPC_E_NO_CONTEXT;
    thread_token = 0;
    return 0;
}
