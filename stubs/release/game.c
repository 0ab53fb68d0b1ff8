/* Stand-in for the game, DockParty.exe under Builds/Windows/ in an installed version: a plain
   native X11 program with the game's one top-level window (WM_CLASS class "UnityWndClass",
   _NET_WM_PID set), sized by -screen-width and -screen-height, that runs until it is closed or
   killed. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    unsigned int width = 640, height = 360; int i;
    for (i = 1; i + 1 < argc; i++)
    {
        if (!strcmp(argv[i], "-screen-width")) width = (unsigned int)atoi(argv[i + 1]);
        if (!strcmp(argv[i], "-screen-height")) height = (unsigned int)atoi(argv[i + 1]);
    }
    Display *display = XOpenDisplay(NULL);
    if (!display) return 1;
    int screen = DefaultScreen(display);
    Window window = XCreateSimpleWindow(display, RootWindow(display, screen), 0, 0, width ? width : 1, height ? height : 1, 0, BlackPixel(display, screen), 0x1f6f8b);
    XClassHint hint = { "DockParty", "UnityWndClass" };
    XSetClassHint(display, window, &hint);
    XStoreName(display, window, "DockParty");
    unsigned long pid = (unsigned long)getpid();
    XChangeProperty(display, window, XInternAtom(display, "_NET_WM_PID", False), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&pid, 1);
    Atom close = XInternAtom(display, "WM_DELETE_WINDOW", False);
    XSetWMProtocols(display, window, &close, 1);
    XSelectInput(display, window, ExposureMask);
    XMapWindow(display, window);
    GC gc = XCreateGC(display, window, 0, NULL);
    XSetForeground(display, gc, WhitePixel(display, screen));
    for (;;)
    {
        XEvent event;
        XNextEvent(display, &event);
        if (event.type == Expose) XDrawString(display, window, gc, 24, 40, "DockParty (stand-in game)", 25);
        if (event.type == ClientMessage && (Atom)event.xclient.data.l[0] == close) break;
    }
    XCloseDisplay(display);
    return 0;
}
