/*
 * Stand-in for user32.dll (windows, menus, message boxes), for the entry points that
 * BobsMethods.Win32 and 027's own [DllImport("user32.dll")] declarations call.
 *
 * It answers as an idle desktop would. It keeps no windows of its own: FindWindowEx finds no
 * top-level window and nothing is in the foreground. A NULL window handle fails as on Windows
 * (ERROR_INVALID_WINDOW_HANDLE). Any other handle is taken as a window of the X desktop that the
 * stand-in cannot reach: calls on it succeed and change nothing (not minimized, no title, no
 * system menu, owner unknown). A message box is written to stderr and, with nobody at the screen
 * to answer, dismissed: Cancel where the box offers it, No for a Yes/No box, else OK.
 */
#include <stdio.h>
#include "win32.h"

/* The desktop window, the one window the stand-in has. */
#define DESKTOP_WINDOW ((HWND)(intptr_t)0x10010)

#define MB_TYPEMASK 0xF
#define MB_OK 0x0
#define MB_OKCANCEL 0x1
#define MB_YESNOCANCEL 0x3
#define MB_YESNO 0x4
#define MB_RETRYCANCEL 0x5
#define MB_CANCELTRYCONTINUE 0x6
#define IDOK 1
#define IDCANCEL 2
#define IDNO 7

static BOOL IsWindowHandle(HWND hWnd)
{
    if (hWnd != NULL)
        return TRUE;
    SetLastError(ERROR_INVALID_WINDOW_HANDLE);
    return FALSE;
}

/* Writes a UTF-16 string as UTF-8 (characters of the Basic Multilingual Plane). */
static void PutWide(const WCHAR *s, FILE *f)
{
    for (; s != NULL && *s; s++)
    {
        WCHAR c = *s;
        if (c < 0x80)
            fputc(c, f);
        else if (c < 0x800)
        {
            fputc(0xC0 | (c >> 6), f);
            fputc(0x80 | (c & 0x3F), f);
        }
        else
        {
            fputc(0xE0 | (c >> 12), f);
            fputc(0x80 | ((c >> 6) & 0x3F), f);
            fputc(0x80 | (c & 0x3F), f);
        }
    }
}

static int DismissedAnswer(UINT uType)
{
    switch (uType & MB_TYPEMASK)
    {
    case MB_OKCANCEL:
    case MB_YESNOCANCEL:
    case MB_RETRYCANCEL:
    case MB_CANCELTRYCONTINUE:
        return IDCANCEL;
    case MB_YESNO:
        return IDNO;
    default:
        return IDOK;
    }
}

EXPORT int MessageBoxW(HWND hWnd, const WCHAR *lpText, const WCHAR *lpCaption, UINT uType)
{
    fputs("[MessageBox] ", stderr);
    PutWide(lpCaption, stderr);
    fputs(": ", stderr);
    PutWide(lpText, stderr);
    fputc('\n', stderr);
    return DismissedAnswer(uType);
}

EXPORT int MessageBoxA(HWND hWnd, const char *lpText, const char *lpCaption, UINT uType)
{
    fprintf(stderr, "[MessageBox] %s: %s\n", lpCaption ? lpCaption : "", lpText ? lpText : "");
    return DismissedAnswer(uType);
}

/* [DllImport(EntryPoint = "MessageBox")] with the default (Ansi) character set. */
EXPORT int MessageBox(HWND hWnd, const char *lpText, const char *lpCaption, UINT uType)
{
    return MessageBoxA(hWnd, lpText, lpCaption, uType);
}

EXPORT HWND GetDesktopWindow(void)
{
    return DESKTOP_WINDOW;
}

EXPORT HWND GetForegroundWindow(void)
{
    return NULL;
}

EXPORT HWND FindWindowExW(HWND hWndParent, HWND hWndChildAfter, const WCHAR *lpszClass, const WCHAR *lpszWindow)
{
    return NULL;
}

EXPORT BOOL SetForegroundWindow(HWND hWnd)
{
    return IsWindowHandle(hWnd);
}

EXPORT BOOL BringWindowToTop(HWND hWnd)
{
    return IsWindowHandle(hWnd);
}

/* Returns whether the window was visible before: every window the stand-in is shown is. */
EXPORT BOOL ShowWindow(HWND hWnd, int nCmdShow)
{
    return IsWindowHandle(hWnd);
}

EXPORT BOOL SetWindowPos(HWND hWnd, HWND hWndInsertAfter, int X, int Y, int cx, int cy, UINT uFlags)
{
    return IsWindowHandle(hWnd);
}

EXPORT BOOL IsIconic(HWND hWnd)
{
    return FALSE;
}

EXPORT int GetWindowTextLengthW(HWND hWnd)
{
    IsWindowHandle(hWnd);
    return 0;
}

EXPORT int GetWindowTextW(HWND hWnd, WCHAR *lpString, int nMaxCount)
{
    IsWindowHandle(hWnd);
    if (lpString != NULL && nMaxCount > 0)
        lpString[0] = 0;
    return 0;
}

EXPORT HMENU GetSystemMenu(HWND hWnd, BOOL bRevert)
{
    IsWindowHandle(hWnd);
    return NULL;
}

/* Returns the item's previous state, or -1 when the menu has no such item. */
EXPORT int EnableMenuItem(HMENU hMenu, UINT uIDEnableItem, UINT uEnable)
{
    return -1;
}

EXPORT BOOL DrawMenuBar(HWND hWnd)
{
    return IsWindowHandle(hWnd);
}

/* The owner of a window of the X desktop is unknown to the stand-in: 0, as for a bad handle. */
EXPORT DWORD GetWindowThreadProcessId(HWND hWnd, DWORD *lpdwProcessId)
{
    IsWindowHandle(hWnd);
    if (lpdwProcessId != NULL)
        *lpdwProcessId = 0;
    return 0;
}

EXPORT BOOL AttachThreadInput(DWORD idAttach, DWORD idAttachTo, BOOL fAttach)
{
    if (idAttach == 0 || idAttachTo == 0 || idAttach == idAttachTo)
    {
        SetLastError(ERROR_INVALID_PARAMETER);
        return FALSE;
    }
    return TRUE;
}
