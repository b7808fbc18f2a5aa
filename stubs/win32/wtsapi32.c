/*
 * Stand-in for wtsapi32.dll (Remote Desktop Services sessions), for the entry points that
 * BobsMethods.Win32 calls: the user name of a session, its lock state (WTSSessionInfoEx, read by
 * Misc.IsLockedOut; Xvfb has no lock screen, so the session is always unlocked), and freeing what
 * it returned.
 *
 * Under Mono every process reports session 0, so this machine has one session, 0 (also reached as
 * WTS_CURRENT_SESSION), whose user is the one running the calling process. Other sessions do not
 * exist. Only the local server (WTS_CURRENT_SERVER_HANDLE) is known.
 */
#include <pwd.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include "win32.h"

#define WTS_CURRENT_SESSION ((DWORD)-1)
#define WTSUserName 5
#define WTSSessionInfoEx 25
#define WTS_SESSIONSTATE_UNLOCK 1
#define WTSINFOEXA_SIZE 144

EXPORT BOOL WTSQuerySessionInformationA(HANDLE hServer, DWORD SessionId, int WTSInfoClass, char **ppBuffer, DWORD *pBytesReturned)
{
    if (ppBuffer == NULL || pBytesReturned == NULL || hServer != NULL)
    {
        SetLastError(ERROR_INVALID_PARAMETER);
        return FALSE;
    }
    if (SessionId != 0 && SessionId != WTS_CURRENT_SESSION)
    {
        SetLastError(ERROR_CTX_WINSTATION_NOT_FOUND);
        return FALSE;
    }
    if (WTSInfoClass == WTSSessionInfoEx)
    {
        /* WTSINFOEXA: Level 1, then level 1's SessionId 0, SessionState WTSActive (0),
           SessionFlags UNLOCK; names, times and counters are left zero. */
        DWORD *info = calloc(1, WTSINFOEXA_SIZE);
        if (info == NULL)
        {
            SetLastError(ERROR_NOT_ENOUGH_MEMORY);
            return FALSE;
        }
        info[0] = 1;
        info[1] = 0;
        info[2] = 0;
        info[3] = WTS_SESSIONSTATE_UNLOCK;
        *ppBuffer = (char *)info;
        *pBytesReturned = WTSINFOEXA_SIZE;
        return TRUE;
    }
    if (WTSInfoClass != WTSUserName)
    {
        SetLastError(ERROR_NOT_SUPPORTED);
        return FALSE;
    }
    struct passwd *user = getpwuid(getuid());
    const char *name = user != NULL ? user->pw_name : "";
    *ppBuffer = strdup(name);
    if (*ppBuffer == NULL)
    {
        SetLastError(ERROR_NOT_ENOUGH_MEMORY);
        return FALSE;
    }
    *pBytesReturned = (DWORD)strlen(name) + 1;
    return TRUE;
}

EXPORT void WTSFreeMemory(void *pMemory)
{
    free(pMemory);
}
