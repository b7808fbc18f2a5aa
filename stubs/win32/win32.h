/*
 * Shared by the stand-ins in this folder for the Windows API DLLs (user32.c, kernel32.c,
 * wtsapi32.c, ntdll.c). Built by gcc into out/lib<dll>.so, where Mono finds a
 * [DllImport("<dll>.dll")] beside the assembly. On x86_64 Linux there is one calling convention,
 * so WINAPI needs nothing. Mono marshals CharSet.Unicode strings as UTF-16 (WCHAR here) and
 * Ansi/Auto ones as UTF-8. For [DllImport(SetLastError = true)] Mono takes the last error from
 * errno, so SetLastError() below sets errno.
 */
#ifndef WIN32_STAND_IN_H
#define WIN32_STAND_IN_H

#include <errno.h>
#include <stdint.h>

typedef int BOOL;
typedef uint8_t BYTE;
typedef uint16_t WORD;
typedef uint32_t DWORD;
typedef uint32_t UINT;
typedef uint16_t WCHAR;
typedef void *HANDLE;
typedef void *HWND;
typedef void *HMENU;

#define TRUE 1
#define FALSE 0

/* Windows error codes (winerror.h) */
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NOT_SUPPORTED 50
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_WINDOW_HANDLE 1400
#define ERROR_CTX_WINSTATION_NOT_FOUND 7022

#define EXPORT __attribute__((visibility("default")))

static inline void SetLastError(DWORD error) { errno = (int)error; }

#endif
