/* Stand-in for the user32.dll entries that Win32.cs declares, for Linux/X11.
   Mono loads it as libuser32.so from LD_LIBRARY_PATH. A window handle is an X11 window id,
   as Mono gives for Control.Handle; the calls work on the display named by $DISPLAY. */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/extensions/XRes.h>

typedef intptr_t HWND;
typedef int (*WNDENUMPROC)(HWND, intptr_t);
typedef struct { int32_t L, T, R, B; } RECT;

#define WS_CHILD 0x40000000
#define WS_VISIBLE 0x10000000
#define GWL_STYLE (-16)
#define SWP_NOSIZE 0x0001
#define SWP_NOMOVE 0x0002
#define SWP_NOZORDER 0x0004
#define SWP_SHOWWINDOW 0x0040
#define SWP_HIDEWINDOW 0x0080
#define WM_CLOSE 0x0010

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static int (*oldHandler)(Display *, XErrorEvent *);
static int failed;

static int OnError(Display *d, XErrorEvent *e) { failed = 1; return 0; }

/* Every entry runs between Begin and End: one connection, errors turn into a failed result. */
static int Begin(void)
{
    pthread_mutex_lock(&lock);
    if (!dpy) dpy = XOpenDisplay(NULL);
    if (!dpy) { pthread_mutex_unlock(&lock); return 0; }
    oldHandler = XSetErrorHandler(OnError);
    failed = 0;
    return 1;
}

static int End(int ok)
{
    XSync(dpy, False);
    XSetErrorHandler(oldHandler);
    ok = ok && !failed;
    pthread_mutex_unlock(&lock);
    return ok;
}

static int Viewable(Window w)
{
    XWindowAttributes a;
    return XGetWindowAttributes(dpy, w, &a) && a.map_state == IsViewable;
}

static Window ParentOf(Window w)
{
    Window root, parent = 0, *kids = NULL;
    unsigned int n;
    if (XQueryTree(dpy, w, &root, &parent, &kids, &n) && kids) XFree(kids);
    return parent;
}

int SetProcessDPIAware(void) { return 1; }

/* Lists the root's mapped top-level windows, topmost first. */
int EnumWindows(WNDENUMPROC proc, intptr_t param)
{
    Window root, parent, *kids = NULL;
    unsigned int n = 0, i;
    HWND *list;
    int count = 0;
    if (!Begin()) return 0;
    XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &kids, &n);
    list = malloc((n + 1) * sizeof(HWND));
    for (i = n; i > 0; i--)
        if (Viewable(kids[i - 1])) list[count++] = (HWND)kids[i - 1];
    if (kids) XFree(kids);
    End(1);
    for (i = 0; i < (unsigned int)count; i++)
        if (!proc(list[i], param)) break;
    free(list);
    return 1;
}

/* The pid of the client that made the window, from the X-Resource extension. */
uint32_t GetWindowThreadProcessId(HWND h, uint32_t *pid)
{
    XResClientIdSpec spec;
    XResClientIdValue *ids = NULL;
    long n = 0, i;
    int32_t found = -1;
    if (!Begin()) return 0;
    spec.client = (XID)h;
    spec.mask = XRES_CLIENT_ID_PID_MASK;
    if (XResQueryClientIds(dpy, 1, &spec, &n, &ids) == Success)
    {
        for (i = 0; i < n && found < 0; i++) found = XResGetClientPid(&ids[i]);
        XResClientIdsDestroy(n, ids);
    }
    if (!End(found > 0)) found = 0;
    if (pid) *pid = (uint32_t)found;
    return (uint32_t)found;
}

int IsWindowVisible(HWND h)
{
    int ok;
    if (!Begin()) return 0;
    ok = Viewable((Window)h);
    return End(ok);
}

/* GWL_STYLE as X knows it: visible when mapped, child when the parent is not the root. */
int32_t GetWindowLongW(HWND h, int index)
{
    int32_t style = 0;
    Window parent;
    if (index != GWL_STYLE || !Begin()) return 0;
    if (Viewable((Window)h)) style |= WS_VISIBLE;
    parent = ParentOf((Window)h);
    if (parent && parent != DefaultRootWindow(dpy)) style |= WS_CHILD;
    End(1);
    return style;
}

/* Applies WS_VISIBLE; WS_CHILD follows from SetParent. */
int32_t SetWindowLongW(HWND h, int index, int32_t value)
{
    int32_t old = GetWindowLongW(h, index);
    if (index != GWL_STYLE || !Begin()) return 0;
    if (value & WS_VISIBLE) XMapWindow(dpy, (Window)h);
    else XUnmapWindow(dpy, (Window)h);
    return End(1) ? old : 0;
}

HWND SetParent(HWND child, HWND parent)
{
    Window old;
    if (!Begin()) return 0;
    old = ParentOf((Window)child);
    XReparentWindow(dpy, (Window)child, parent ? (Window)parent : DefaultRootWindow(dpy), 0, 0);
    return End(old != 0) ? (HWND)old : 0;
}

int SetWindowPos(HWND h, HWND after, int x, int y, int cx, int cy, unsigned int flags)
{
    Window w = (Window)h;
    if (!Begin()) return 0;
    if (!(flags & SWP_NOMOVE)) XMoveWindow(dpy, w, x, y);
    if (!(flags & SWP_NOSIZE) && cx > 0 && cy > 0) XResizeWindow(dpy, w, cx, cy);
    if (!(flags & SWP_NOZORDER) && after == 0) XRaiseWindow(dpy, w);
    if (flags & SWP_SHOWWINDOW) XMapWindow(dpy, w);
    if (flags & SWP_HIDEWINDOW) XUnmapWindow(dpy, w);
    return End(1);
}

int GetClientRect(HWND h, RECT *r)
{
    XWindowAttributes a;
    int ok;
    if (!Begin()) return 0;
    ok = XGetWindowAttributes(dpy, (Window)h, &a);
    if (ok) { r->L = 0; r->T = 0; r->R = a.width; r->B = a.height; }
    return End(ok);
}

/* Screen coordinates of the window's outer edges. */
int GetWindowRect(HWND h, RECT *r)
{
    XWindowAttributes a;
    Window child;
    int x = 0, y = 0, ok;
    if (!Begin()) return 0;
    ok = XGetWindowAttributes(dpy, (Window)h, &a) &&
        XTranslateCoordinates(dpy, (Window)h, DefaultRootWindow(dpy), -a.border_width, -a.border_width, &x, &y, &child);
    if (ok) { r->L = x; r->T = y; r->R = x + a.width + 2 * a.border_width; r->B = y + a.height + 2 * a.border_width; }
    return End(ok);
}

HWND SetFocus(HWND h)
{
    Window old = 0;
    int revert;
    if (!Begin()) return 0;
    XGetInputFocus(dpy, &old, &revert);
    if (Viewable((Window)h)) XSetInputFocus(dpy, (Window)h, RevertToParent, CurrentTime);
    return End(1) ? (HWND)old : 0;
}

/* Only WM_CLOSE is known: the window is asked through WM_DELETE_WINDOW, or destroyed when it
   does not take that request. */
int PostMessageW(HWND h, unsigned int msg, uintptr_t wParam, intptr_t lParam)
{
    Atom protocols, del, *list = NULL;
    int n = 0, i, asks = 0;
    XEvent e = { 0 };
    if (msg != WM_CLOSE || !Begin()) return 0;
    protocols = XInternAtom(dpy, "WM_PROTOCOLS", False);
    del = XInternAtom(dpy, "WM_DELETE_WINDOW", False);
    if (XGetWMProtocols(dpy, (Window)h, &list, &n))
    {
        for (i = 0; i < n; i++) if (list[i] == del) asks = 1;
        XFree(list);
    }
    if (asks)
    {
        e.xclient.type = ClientMessage;
        e.xclient.window = (Window)h;
        e.xclient.message_type = protocols;
        e.xclient.format = 32;
        e.xclient.data.l[0] = (long)del;
        e.xclient.data.l[1] = CurrentTime;
        XSendEvent(dpy, (Window)h, False, NoEventMask, &e);
    }
    else XDestroyWindow(dpy, (Window)h);
    return End(1);
}
