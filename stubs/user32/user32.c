/* Stand-in for user32.dll, Windows' window calls, as MerchantRuntime imports them: the same calls
   over Xlib, where an HWND is an X window id. Built to libuser32.so, which Mono loads for
   DllImport("user32.dll"). Every call is synced with the X server before it returns, and an X
   error makes the call answer FALSE or 0 instead of ending the process. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <stdint.h>
#include <stdlib.h>

typedef int BOOL;
typedef int (*EnumWindowProc)(intptr_t h, intptr_t parameter);

static Display *display;
static int failed;
static struct Styles { Window window; int style, exstyle; struct Styles *next; } *styles;

static int Failed(Display *d, XErrorEvent *e) { failed = 1; return 0; }

/* Opens the connection once and swaps in an error handler that only records the failure. */
static XErrorHandler Begin(void)
{
    if (!display) display = XOpenDisplay(NULL);
    failed = 0;
    return XSetErrorHandler(Failed);
}

static int End(XErrorHandler previous)
{
    if (display) XSync(display, False);
    XSetErrorHandler(previous);
    return display && !failed;
}

static int Attributes(Window w, XWindowAttributes *a)
{
    XErrorHandler previous = Begin();
    int ok = display && XGetWindowAttributes(display, w, a);
    return End(previous) && ok;
}

static struct Styles *StylesOf(Window w)
{
    struct Styles *s;
    for (s = styles; s; s = s->next) if (s->window == w) return s;
    s = calloc(1, sizeof *s); s->window = w; s->next = styles; styles = s;
    return s;
}

BOOL SetProcessDpiAwarenessContext(intptr_t value) { return 1; }
BOOL SetProcessDPIAware(void) { return 1; }

BOOL EnumWindows(EnumWindowProc callback, intptr_t parameter)
{
    Window root, parent, *children = NULL; unsigned int count = 0, i;
    XErrorHandler previous = Begin();
    if (display) XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count);
    if (!End(previous)) return 0;
    for (i = 0; i < count && callback((intptr_t)children[i], parameter); i++) {}
    if (children) XFree(children);
    return 1;
}

uint32_t GetWindowThreadProcessId(intptr_t h, uint32_t *processId)
{
    XWindowAttributes a; Atom type; int format; unsigned long items, after; unsigned char *data = NULL;
    if (processId) *processId = 0;
    if (!Attributes((Window)h, &a)) return 0;
    XErrorHandler previous = Begin();
    if (XGetWindowProperty(display, (Window)h, XInternAtom(display, "_NET_WM_PID", False), 0, 1, False, XA_CARDINAL, &type, &format, &items, &after, &data) == Success && data && items == 1 && processId)
        *processId = (uint32_t)*(unsigned long *)data;
    if (data) XFree(data);
    End(previous);
    return 1;
}

intptr_t GetWindow(intptr_t h, uint32_t command)
{
    Window owner = 0;
    if (command != 4) return 0;
    XErrorHandler previous = Begin();
    if (display && !XGetTransientForHint(display, (Window)h, &owner)) owner = 0;
    return End(previous) ? (intptr_t)owner : 0;
}

int GetClassNameW(intptr_t h, uint16_t *text, int count)
{
    XClassHint hint = { NULL, NULL }; int length = 0;
    XErrorHandler previous = Begin();
    int ok = display && XGetClassHint(display, (Window)h, &hint);
    if (End(previous) && ok && hint.res_class && count > 0)
        for (; hint.res_class[length] && length < count - 1; length++) text[length] = (unsigned char)hint.res_class[length];
    if (count > 0) text[length] = 0;
    if (hint.res_name) XFree(hint.res_name);
    if (hint.res_class) XFree(hint.res_class);
    return length;
}

BOOL IsWindow(intptr_t h) { XWindowAttributes a; return Attributes((Window)h, &a); }

BOOL IsWindowVisible(intptr_t h) { XWindowAttributes a; return Attributes((Window)h, &a) && a.map_state == IsViewable; }

BOOL ShowWindow(intptr_t h, int command)
{
    BOOL visible = IsWindowVisible(h);
    XErrorHandler previous = Begin();
    if (display) { if (command == 0) XUnmapWindow(display, (Window)h); else XMapWindow(display, (Window)h); }
    End(previous);
    return visible;
}

int GetWindowLongW(intptr_t h, int index)
{
    XWindowAttributes a;
    if (!Attributes((Window)h, &a)) return 0;
    return index == -16 ? StylesOf((Window)h)->style : index == -20 ? StylesOf((Window)h)->exstyle : 0;
}

int SetWindowLong(intptr_t h, int index, int value)
{
    XWindowAttributes a; int *slot, old;
    if (!Attributes((Window)h, &a) || (index != -16 && index != -20)) return 0;
    slot = index == -16 ? &StylesOf((Window)h)->style : &StylesOf((Window)h)->exstyle;
    old = *slot; *slot = value;
    return old;
}

BOOL SetWindowPos(intptr_t h, intptr_t after, int x, int y, int width, int height, uint32_t flags)
{
    XWindowAttributes a;
    if (!Attributes((Window)h, &a)) return 0;
    XErrorHandler previous = Begin();
    if (!(flags & 0x0002)) XMoveWindow(display, (Window)h, x, y);
    if (!(flags & 0x0001)) XResizeWindow(display, (Window)h, width > 0 ? width : 1, height > 0 ? height : 1);
    if (after == -1 && !(flags & 0x0004)) { XRaiseWindow(display, (Window)h); StylesOf((Window)h)->exstyle |= 8; }
    if (flags & 0x0040) XMapWindow(display, (Window)h);
    return End(previous);
}

typedef struct { int left, top, right, bottom; } RECT;

BOOL GetWindowRect(intptr_t h, RECT *r)
{
    XWindowAttributes a; Window child; int x = 0, y = 0;
    if (!Attributes((Window)h, &a)) return 0;
    XErrorHandler previous = Begin();
    XTranslateCoordinates(display, (Window)h, a.root, 0, 0, &x, &y, &child);
    if (!End(previous)) return 0;
    r->left = x; r->top = y; r->right = x + a.width; r->bottom = y + a.height;
    return 1;
}
