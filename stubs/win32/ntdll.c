/*
 * Stand-in for ntdll.dll, for the one entry point that BobsMethods.Win32 calls: RtlGetVersion,
 * the operating system version.
 *
 * It reports the running Linux kernel's version (uname) as major.minor.build, on the NT platform,
 * as a workstation with no service pack.
 */
#include <stdio.h>
#include <string.h>
#include <sys/utsname.h>
#include "win32.h"

typedef struct
{
    DWORD dwOSVersionInfoSize;
    DWORD dwMajorVersion;
    DWORD dwMinorVersion;
    DWORD dwBuildNumber;
    DWORD dwPlatformId;
    WCHAR szCSDVersion[128];
    WORD wServicePackMajor;
    WORD wServicePackMinor;
    WORD wSuiteMask;
    BYTE wProductType;
    BYTE wReserved;
} OSVERSIONINFOEXW;

#define STATUS_SUCCESS 0
#define STATUS_INVALID_PARAMETER ((int)0xC000000D)
#define VER_PLATFORM_WIN32_NT 2
#define VER_NT_WORKSTATION 1
/* OSVERSIONINFOW: the structure up to szCSDVersion. */
#define OSVERSIONINFOW_SIZE 276

EXPORT int RtlGetVersion(OSVERSIONINFOEXW *info)
{
    struct utsname name;
    if (info == NULL || (info->dwOSVersionInfoSize != sizeof *info && info->dwOSVersionInfoSize != OSVERSIONINFOW_SIZE) || uname(&name) != 0)
        return STATUS_INVALID_PARAMETER;
    unsigned major = 0, minor = 0, build = 0;
    sscanf(name.release, "%u.%u.%u", &major, &minor, &build);
    DWORD size = info->dwOSVersionInfoSize;
    memset(info, 0, size);
    info->dwOSVersionInfoSize = size;
    info->dwMajorVersion = major;
    info->dwMinorVersion = minor;
    info->dwBuildNumber = build;
    info->dwPlatformId = VER_PLATFORM_WIN32_NT;
    if (size == sizeof *info)
        info->wProductType = VER_NT_WORKSTATION;
    return STATUS_SUCCESS;
}
