/*
 * Stand-in for the Windows notification area (the taskbar's tray) under Xvfb, which has none:
 * a minimal X11 system tray (freedesktop System Tray Protocol with XEmbed) that docks the icons
 * programs ask it to hold, such as the client's NotifyIcon (Mono's WinForms docks a NotifyIcon
 * only where a tray runs), in a strip along the bottom of the screen. Clicking a docked icon then
 * reaches the program as on Windows (left click: the icon's Click; right click: its menu).
 * Built by build.sh into out/tray; run it on the display before the program: `out/tray &`.
 */
#include <stdio.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

#define ICON_SIZE 24
#define SYSTEM_TRAY_REQUEST_DOCK 0
#define XEMBED_EMBEDDED_NOTIFY 0

int main(void)
{
    Display *display = XOpenDisplay(NULL);
    if (display == NULL)
    {
        fprintf(stderr, "tray: cannot open the display\n");
        return 1;
    }
    int screen = DefaultScreen(display);
    Window root = RootWindow(display, screen);
    int width = DisplayWidth(display, screen), height = DisplayHeight(display, screen);
    Window tray = XCreateSimpleWindow(display, root, 0, height - ICON_SIZE, width, ICON_SIZE, 0, 0, 0xd4d0c8);
    XSetWindowAttributes attributes = { .override_redirect = True };
    XChangeWindowAttributes(display, tray, CWOverrideRedirect, &attributes);
    XSelectInput(display, tray, SubstructureNotifyMask);
    XMapRaised(display, tray);

    char selectionName[32];
    snprintf(selectionName, sizeof selectionName, "_NET_SYSTEM_TRAY_S%d", screen);
    Atom selection = XInternAtom(display, selectionName, False);
    Atom opcode = XInternAtom(display, "_NET_SYSTEM_TRAY_OPCODE", False);
    Atom manager = XInternAtom(display, "MANAGER", False);
    Atom xembed = XInternAtom(display, "_XEMBED", False);
    XSetSelectionOwner(display, selection, tray, CurrentTime);
    if (XGetSelectionOwner(display, selection) != tray)
    {
        fprintf(stderr, "tray: another tray runs on this display\n");
        return 1;
    }
    /* Tells programs already waiting that a tray is here. */
    XClientMessageEvent announce = { .type = ClientMessage, .window = root, .message_type = manager, .format = 32 };
    announce.data.l[0] = CurrentTime;
    announce.data.l[1] = (long)selection;
    announce.data.l[2] = (long)tray;
    XSendEvent(display, root, False, StructureNotifyMask, (XEvent *)&announce);
    XFlush(display);

    int docked = 0;
    for (;;)
    {
        XEvent event;
        XNextEvent(display, &event);
        if (event.type != ClientMessage || event.xclient.message_type != opcode
            || event.xclient.data.l[1] != SYSTEM_TRAY_REQUEST_DOCK)
            continue;
        Window icon = (Window)event.xclient.data.l[2];
        /* Icons line up from the right, as on the taskbar. */
        XReparentWindow(display, icon, tray, width - (docked + 1) * ICON_SIZE, 0);
        XResizeWindow(display, icon, ICON_SIZE, ICON_SIZE);
        XClientMessageEvent notify = { .type = ClientMessage, .window = icon, .message_type = xembed, .format = 32 };
        notify.data.l[0] = CurrentTime;
        notify.data.l[1] = XEMBED_EMBEDDED_NOTIFY;
        notify.data.l[3] = (long)tray;
        XSendEvent(display, icon, False, NoEventMask, (XEvent *)&notify);
        XMapRaised(display, icon);
        XFlush(display);
        docked++;
        printf("tray: docked window 0x%lx\n", icon);
        fflush(stdout);
    }
}
