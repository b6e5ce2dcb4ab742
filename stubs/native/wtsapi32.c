/* Stand-in for WTSQueryUserToken of wtsapi32.dll on machines without Windows: the desktop session
   is the X display the programs run on (standin.h) and its user is this machine's user, so the
   token handed out stands for that session; any other session has no user token. Mono loads it as
   libwtsapi32.so. */
#include "standin.h"

#define ERROR_NO_TOKEN 1008

int WTSQueryUserToken(uint32_t session, void **token)
{
    if (session == STANDIN_NO_SESSION || session != standin_display_session()) {
        errno = ERROR_NO_TOKEN;
        return 0;
    }
    *token = (void *)(uintptr_t)session;
    return 1;
}
