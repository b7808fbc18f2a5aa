/*
 * Stand-in for user32.dll (windows, menus, message boxes), for the entry points that
 * BobsMethods.Win32 and 027's own [DllImport("user32.dll")] declarations call.
 *
 * It answers as an idle desktop would. It keeps no windows of its own: FindWindowEx finds no
 * top-level window and nothing is in the foreground. A NULL window handle fails as on Windows
 * (ERROR_INVALID_WINDOW_HANDLE). Any other handle is taken as a window of the X desktop that the
 * stand-in cannot reach: calls on it succeed and change nothing (not minimized, no title, no
 * system menu, owner unknown). A message box is written to stderr and asks the user on the X
 * display, as Windows asks: xmessage (Debian's x11-utils) shows it with the box's buttons, and
 * the button clicked is the answer. A test gives the answer instead with the environment variable
 * USER32_MESSAGEBOX_ANSWER, the label of the button to click (OK, Cancel, Yes, No …).
 */
#include <spawn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>
#include "win32.h"

/* The desktop window, the one window the stand-in has. */
#define DESKTOP_WINDOW ((HWND)(intptr_t)0x10010)

#define MB_TYPEMASK 0xF

extern char **environ;

/* The buttons of each box type (uType & MB_TYPEMASK) as xmessage takes them, label:exit code;
 * the exit code is 100 + the ID MessageBox returns for the button (IDOK 1 … IDCONTINUE 11). */
static const char *const Buttons[] =
{
    "OK:101", "OK:101,Cancel:102", "Abort:103,Retry:104,Ignore:105", "Yes:106,No:107,Cancel:102",
    "Yes:106,No:107", "Retry:104,Cancel:102", "Cancel:102,Try Again:110,Continue:111",
};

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

/* The text as UTF-8, to be freed. */
static char *Utf8(const WCHAR *s)
{
    char *utf8 = NULL;
    size_t size;
    FILE *f = open_memstream(&utf8, &size);
    PutWide(s, f);
    fclose(f);
    return utf8;
}

/* The ID of the button of that label among the buttons, else 0. */
static int ButtonID(const char *buttons, const char *label)
{
    size_t n = strlen(label);
    for (const char *b = buttons; b != NULL; b = strchr(b, ','))
    {
        b += *b == ',';
        if (strncmp(b, label, n) == 0 && b[n] == ':')
            return atoi(b + n + 1) - 100;
    }
    return 0;
}

/* Asks on the display and returns the ID of the button clicked; 0 (a failed call) when the box
 * cannot be shown (no display, no xmessage) or is closed without a button. */
static int Ask(const char *caption, const char *text, UINT uType)
{
    fprintf(stderr, "[MessageBox] %s: %s\n", caption, text);
    UINT type = uType & MB_TYPEMASK;
    const char *buttons = Buttons[type < sizeof Buttons / sizeof *Buttons ? type : 0];
    const char *answer = getenv("USER32_MESSAGEBOX_ANSWER");
    if (answer != NULL)
        return ButtonID(buttons, answer);

    int text_pipe[2], status;
    pid_t pid;
    if (pipe(text_pipe) != 0)
        return 0;
    char *argv[] = { "xmessage", "-center", "-title", (char *)caption, "-buttons", (char *)buttons, "-file", "-", NULL };
    posix_spawn_file_actions_t actions;
    posix_spawn_file_actions_init(&actions);
    posix_spawn_file_actions_adddup2(&actions, text_pipe[0], 0);
    posix_spawn_file_actions_addclose(&actions, text_pipe[1]);
    int failed = posix_spawnp(&pid, "xmessage", &actions, NULL, argv, environ);
    posix_spawn_file_actions_destroy(&actions);
    close(text_pipe[0]);
    if (failed)
    {
        close(text_pipe[1]); /* nothing reads the text: writing it would raise SIGPIPE */
        return 0;
    }
    FILE *to = fdopen(text_pipe[1], "w");
    fputs(text, to);
    fclose(to);
    while (waitpid(pid, &status, 0) < 0)
        if (errno != EINTR)
            return 0;
    return WIFEXITED(status) && WEXITSTATUS(status) > 100 ? WEXITSTATUS(status) - 100 : 0;
}

EXPORT int MessageBoxW(HWND hWnd, const WCHAR *lpText, const WCHAR *lpCaption, UINT uType)
{
    char *caption = Utf8(lpCaption), *text = Utf8(lpText);
    int answer = Ask(caption, text, uType);
    free(caption);
    free(text);
    return answer;
}

EXPORT int MessageBoxA(HWND hWnd, const char *lpText, const char *lpCaption, UINT uType)
{
    return Ask(lpCaption ? lpCaption : "", lpText ? lpText : "", uType);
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
