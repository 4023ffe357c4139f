/* Stand-in for the Windows shell's tray: the user's click on the tray icon. It posts the window
 * the message the shell would, as an X11 ClientMessage of type _SWF_PostMessageAtom that Mono's
 * WinForms hands to the form's WndProc.
 * Usage: tray-click HWND left|double|right|balloon|taskbar-created */
#include <X11/Xlib.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

int main(int argc, char **argv)
{
    static const char *names[] = { "left", "double", "right", "balloon", "taskbar-created" };
    static const long lparams[] = { 0x202, 0x203, 0x205, 0x405, 0 };
    int kind = -1;
    for (int i = 0; argc == 3 && i < 5; i++)
        if (strcmp(argv[2], names[i]) == 0) kind = i;
    if (kind < 0) {
        fputs("usage: tray-click HWND left|double|right|balloon|taskbar-created\n", stderr);
        return 2;
    }
    Display *display = XOpenDisplay(NULL);
    if (!display) {
        fputs("tray-click: no X display\n", stderr);
        return 1;
    }
    Window window = strtoul(argv[1], NULL, 0);
    XEvent event;
    memset(&event, 0, sizeof event);
    event.xclient.type = ClientMessage;
    event.xclient.window = window;
    event.xclient.message_type = XInternAtom(display, "_SWF_PostMessageAtom", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = window;
    /* 0xC0DE is the TaskbarCreated id of the RegisterWindowMessage stand-in in win32.c. */
    event.xclient.data.l[1] = kind == 4 ? 0xC0DE : 0x8001;
    event.xclient.data.l[2] = kind == 4 ? 0 : 1;
    event.xclient.data.l[3] = lparams[kind];
    XSendEvent(display, window, False, NoEventMask, &event);
    XCloseDisplay(display);
    return 0;
}
