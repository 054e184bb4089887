/*
 * Stands in for the Windows DLL calls the programs make (advapi32, wtsapi32, shell32, user32).
 * Mono maps those DLL names to this library by <dllmap> entries in each program's .exe.config;
 * build.sh builds it into bin/ as libwin32stub.so. Only the functions the code calls are here.
 *
 * User sessions (wtsapi32) come from a text file named by the environment variable
 * DALVONIA_SESSIONS, one session a line: "<id> <state> [<user> [<domain>]]", state one of
 * Active, Connected, ConnectQuery, Shadow, Disconnected, Idle, Listen, Reset, Down, Init;
 * '#' starts a comment. No file: nobody is logged on.
 * Memory handed out is malloc'd: WTSFreeMemory, LocalFree and Marshal.FreeHGlobal free it.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t WCHAR;

/* advapi32 */

int RevertToSelf(void)
{
    return 1;
}

/* The SID's text stands for the SID: nothing here reads it. */
int ConvertStringSidToSid(const char *sStringSid, void **pSid)
{
    *pSid = strdup(sStringSid);
    return *pSid != NULL;
}

/* Kernel objects have no access lists here. */
uint32_t SetNamedSecurityInfoW(const WCHAR *sName, int nObjectType, uint32_t nSecurityInfo, void *pOwner, void *pGroup, void *pDacl, void *pSacl)
{
    return 0;
}

/* wtsapi32 */

enum { WTSUserName = 5, WTSDomainName = 7 };

typedef struct
{
    int32_t SessionId;
    char *pWinStationName;
    int32_t State;
} WTS_SESSION_INFOA;

typedef struct
{
    int nId;
    int nState;
    char sUser[128];
    char sDomain[128];
} Session;

static const char *arrStates[] = { "Active", "Connected", "ConnectQuery", "Shadow", "Disconnected", "Idle", "Listen", "Reset", "Down", "Init" };

/* Reads up to nMax sessions from the sessions file; returns how many. */
static int ReadSessions(Session *arrSessions, int nMax)
{
    const char *sPath = getenv("DALVONIA_SESSIONS");
    FILE *pFile = sPath ? fopen(sPath, "r") : NULL;
    char sLine[512], sState[32];
    int nCount = 0;
    if (!pFile)
    {
        return 0;
    }
    while (nCount < nMax && fgets(sLine, sizeof sLine, pFile))
    {
        Session *pSession = &arrSessions[nCount];
        char *pHash = strchr(sLine, '#');
        if (pHash)
        {
            *pHash = 0;
        }
        pSession->sUser[0] = pSession->sDomain[0] = 0;
        if (sscanf(sLine, "%d %31s %127s %127s", &pSession->nId, sState, pSession->sUser, pSession->sDomain) < 2)
        {
            continue;
        }
        for (pSession->nState = 0; pSession->nState < 10 && strcmp(arrStates[pSession->nState], sState) != 0; pSession->nState++)
        {
        }
        if (pSession->nState < 10)
        {
            nCount++;
        }
    }
    fclose(pFile);
    return nCount;
}

void *WTSOpenServer(const char *sServerName)
{
    return (void *)1;
}

void WTSCloseServer(void *hServer)
{
}

int32_t WTSEnumerateSessions(void *hServer, int32_t nReserved, int32_t nVersion, WTS_SESSION_INFOA **ppSessionInfo, int32_t *pCount)
{
    Session arrSessions[64];
    int nCount = ReadSessions(arrSessions, 64);
    /* One block: the array, then the station names ("Session<id>"). */
    WTS_SESSION_INFOA *pInfo = malloc(nCount * (sizeof(WTS_SESSION_INFOA) + 24) + 1);
    char *pNames;
    int i;
    if (!pInfo)
    {
        return 0;
    }
    pNames = (char *)(pInfo + nCount);
    for (i = 0; i < nCount; i++)
    {
        pInfo[i].SessionId = arrSessions[i].nId;
        pInfo[i].State = arrSessions[i].nState;
        pInfo[i].pWinStationName = pNames + i * 24;
        snprintf(pInfo[i].pWinStationName, 24, "Session%d", arrSessions[i].nId);
    }
    *ppSessionInfo = pInfo;
    *pCount = nCount;
    return 1;
}

int WTSQuerySessionInformation(void *hServer, uint32_t nSessionId, int nInfoClass, char **ppBuffer, uint32_t *pBytesReturned)
{
    Session arrSessions[64];
    int nCount = ReadSessions(arrSessions, 64);
    int i;
    *ppBuffer = NULL;
    *pBytesReturned = 0;
    for (i = 0; i < nCount; i++)
    {
        if ((uint32_t)arrSessions[i].nId == nSessionId && (nInfoClass == WTSUserName || nInfoClass == WTSDomainName))
        {
            *ppBuffer = strdup(nInfoClass == WTSUserName ? arrSessions[i].sUser : arrSessions[i].sDomain);
            *pBytesReturned = strlen(*ppBuffer) + 1;
            return 1;
        }
    }
    errno = 2; /* ERROR_FILE_NOT_FOUND */
    return 0;
}

void WTSFreeMemory(void *pMemory)
{
    free(pMemory);
}

/* shell32 */

/*
 * Splits a command line as Windows does: the first word (the program) ends at the next space,
 * or at the closing quote when it starts with one; in the others, 2n backslashes before a quote
 * give n backslashes and the quote opens or closes quoting, 2n+1 give n backslashes and a
 * literal quote, other backslashes stay; of consecutive quotes in a quoted word every third
 * gives a literal quote. An empty line gives the program's own path.
 * One malloc'd block: the pointer array, then the strings.
 */
WCHAR **CommandLineToArgvW(const WCHAR *sCmdLine, int *pNumArgs)
{
    char sSelf[4096];
    WCHAR arrSelf[4096];
    size_t nLength = 0, i;
    WCHAR **arrArgv;
    WCHAR *pOut;
    const WCHAR *s;
    int nArgc = 0, nQuotes = 0;
    size_t nSlashes = 0;

    if (!sCmdLine || !*sCmdLine)
    {
        ssize_t nSelf = readlink("/proc/self/exe", sSelf, sizeof sSelf - 1);
        for (i = 0; nSelf > 0 && i < (size_t)nSelf; i++)
        {
            arrSelf[i] = (unsigned char)sSelf[i];
        }
        arrSelf[nSelf > 0 ? nSelf : 0] = 0;
        sCmdLine = arrSelf;
    }
    while (sCmdLine[nLength])
    {
        nLength++;
    }
    arrArgv = malloc((nLength + 2) * sizeof(WCHAR *) + (nLength + 2) * sizeof(WCHAR));
    if (!arrArgv)
    {
        return NULL;
    }
    pOut = (WCHAR *)(arrArgv + nLength + 2);
    s = sCmdLine;

    arrArgv[nArgc++] = pOut;
    if (*s == '"')
    {
        for (s++; *s && *s != '"'; s++)
        {
            *pOut++ = *s;
        }
        if (*s)
        {
            s++;
        }
    }
    else
    {
        while (*s && *s != ' ' && *s != '\t')
        {
            *pOut++ = *s++;
        }
    }
    *pOut++ = 0;

    while (*s == ' ' || *s == '\t')
    {
        s++;
    }
    if (*s)
    {
        arrArgv[nArgc++] = pOut;
    }
    while (*s)
    {
        if ((*s == ' ' || *s == '\t') && nQuotes == 0)
        {
            *pOut++ = 0;
            nSlashes = 0;
            while (*s == ' ' || *s == '\t')
            {
                s++;
            }
            if (*s)
            {
                arrArgv[nArgc++] = pOut;
            }
        }
        else if (*s == '\\')
        {
            *pOut++ = *s++;
            nSlashes++;
        }
        else if (*s == '"')
        {
            if (nSlashes % 2 == 0)
            {
                pOut -= nSlashes / 2;
                nQuotes++;
            }
            else
            {
                pOut -= nSlashes / 2 + 1;
                *pOut++ = '"';
            }
            nSlashes = 0;
            for (s++; *s == '"'; s++)
            {
                if (++nQuotes == 3)
                {
                    *pOut++ = '"';
                    nQuotes = 0;
                }
            }
            if (nQuotes == 2)
            {
                nQuotes = 0;
            }
        }
        else
        {
            *pOut++ = *s++;
            nSlashes = 0;
        }
    }
    *pOut = 0;
    arrArgv[nArgc] = NULL;
    *pNumArgs = nArgc;
    return arrArgv;
}

/* The folders asked for: CSIDL_MYVIDEO (14) ~/Videos, CSIDL_COMMON_DOCUMENTS (46) ~/Public/Documents. */
int32_t SHGetFolderPath(void *hwndOwner, int nFolder, void *hToken, uint32_t nFlags, char *sPath)
{
    const char *sHome = getenv("HOME");
    if ((nFolder != 14 && nFolder != 46) || !sHome)
    {
        return (int32_t)0x80004005; /* E_FAIL */
    }
    snprintf(sPath, 260, nFolder == 14 ? "%s/Videos" : "%s/Public/Documents", sHome);
    return 0;
}

/* user32: no window manager calls are made here. */

int SetForegroundWindow(void *hWnd)
{
    return 1;
}

int ReleaseCapture(void *hWnd)
{
    return 1;
}

int SendMessage(void *hWnd, uint32_t nMsg, int nWParam, int nLParam)
{
    return 0;
}
