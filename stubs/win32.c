/*
 * Stand-in for the Windows host (user32.dll / shell32.dll) for running
 * SyviDor under Mono on Linux. Window functions hand on to the X server
 * through Xlib; there is no Explorer desktop or shell here.
 */
#include <stdint.h>
#include <pthread.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct
{
    uint32_t cbSize;
    void *hWnd;
    uint32_t uCallbackMessage;
    uint32_t uEdge;
    RECT rc;
    intptr_t lParam;
} APPBARDATA;

#define W(h) ((Window)(uintptr_t)(h))
#define H(w) ((void *)(uintptr_t)(w))

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static int x_error;
static int (*prev_handler)(Display *, XErrorEvent *);

/* Records errors on our display; passes others on to the previous handler. */
static int on_error(Display *d, XErrorEvent *e)
{
    if (d == dpy)
    {
        x_error = 1;
        return 0;
    }
    return prev_handler ? prev_handler(d, e) : 0;
}

/* Takes the lock, opens the display lazily, keeps our error handler in place. */
static Display *enter(void)
{
    int (*old)(Display *, XErrorEvent *);

    pthread_mutex_lock(&lock);
    if (!dpy)
        dpy = XOpenDisplay(NULL);
    old = XSetErrorHandler(on_error);
    if (old != on_error)
        prev_handler = old;
    x_error = 0;
    return dpy;
}

/* Syncs, releases the lock and tells whether an X error happened. */
static int leave(void)
{
    int failed;

    if (dpy)
        XSync(dpy, False);
    failed = x_error || !dpy;
    pthread_mutex_unlock(&lock);
    return failed;
}

/* Reads a 32-bit property value (CARDINAL or WINDOW); 1 when present. */
static int get_prop(Window w, const char *name, unsigned long *out)
{
    Atom actual;
    int format;
    unsigned long n, after;
    unsigned char *data = NULL;
    int ok = 0;

    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, name, False), 0, 1, False,
                           AnyPropertyType, &actual, &format, &n, &after, &data) == Success
        && data && n == 1 && format == 32)
    {
        *out = *(unsigned long *)data;
        ok = 1;
    }
    if (data)
        XFree(data);
    return ok;
}

/* EnumWindows: calls back for each child of the root window. */
int EnumWindows(int (*callback)(void *hwnd, intptr_t lParam), intptr_t lParam)
{
    Window root, parent, *kids = NULL;
    unsigned int n = 0, i;
    Display *d = enter();

    if (d && !XQueryTree(d, DefaultRootWindow(d), &root, &parent, &kids, &n))
        n = 0;
    leave();
    for (i = 0; i < n; i++)
    {
        if (!callback(H(kids[i]), lParam))
            break;
    }
    if (kids)
        XFree(kids);
    return 1;
}

/* IsWindowVisible: the window's map state is IsViewable. */
int IsWindowVisible(void *hwnd)
{
    XWindowAttributes a;
    Display *d = enter();
    int ok = d && XGetWindowAttributes(d, W(hwnd), &a) && a.map_state == IsViewable;
    return leave() ? 0 : ok;
}

/* GetWindow: only GW_OWNER (4), answered with WM_TRANSIENT_FOR. */
void *GetWindow(void *hwnd, uint32_t cmd)
{
    Window owner = 0;
    Display *d = enter();

    if (d && cmd == 4 && !XGetTransientForHint(d, W(hwnd), &owner))
        owner = 0;
    return leave() ? NULL : H(owner);
}

/* GetWindowLongW: no styles or extended styles (tool windows) here. */
int32_t GetWindowLongW(void *hwnd, int32_t index)
{
    return 0;
}

/* GetWindowThreadProcessId: the pid is the window's _NET_WM_PID. */
uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid)
{
    unsigned long v = 0;
    Display *d = enter();
    int ok = d && get_prop(W(hwnd), "_NET_WM_PID", &v);

    if (leave())
        ok = 0;
    if (pid)
        *pid = ok ? (uint32_t)v : 0;
    return ok ? 1 : 0;
}

/* GetForegroundWindow: the root's _NET_ACTIVE_WINDOW. */
void *GetForegroundWindow(void)
{
    unsigned long v = 0;
    Display *d = enter();
    int ok = d && get_prop(DefaultRootWindow(d), "_NET_ACTIVE_WINDOW", &v);
    return leave() || !ok ? NULL : H(v);
}

/* IsWindow: the X window still exists. */
int IsWindow(void *hwnd)
{
    XWindowAttributes a;
    Display *d = enter();
    int ok = d && XGetWindowAttributes(d, W(hwnd), &a);
    return leave() ? 0 : ok;
}

/* GetWindowRect: outer corner in root coordinates (as SetWindowPos sets it), size. */
int GetWindowRect(void *hwnd, RECT *rect)
{
    XWindowAttributes a;
    Window child;
    int x = 0, y = 0;
    Display *d = enter();
    int ok = d && XGetWindowAttributes(d, W(hwnd), &a)
             && XTranslateCoordinates(d, W(hwnd), a.root, 0, 0, &x, &y, &child);

    if (leave() || !ok || !rect)
        return 0;
    rect->left = x - a.border_width;
    rect->top = y - a.border_width;
    rect->right = rect->left + a.width;
    rect->bottom = rect->top + a.height;
    return 1;
}

/* IsZoomed: nothing counts as maximized here. */
int IsZoomed(void *hwnd)
{
    return 0;
}

/* ShowWindow: SW_HIDE (0) unmaps, anything else maps. */
int ShowWindow(void *hwnd, int32_t cmd)
{
    Display *d = enter();

    if (d && cmd == 0)
        XUnmapWindow(d, W(hwnd));
    else if (d)
        XMapWindow(d, W(hwnd));
    return leave() ? 0 : 1;
}

/* SetWindowPos: moves/resizes, honouring SWP_NOSIZE (1) and SWP_NOMOVE (2). */
int SetWindowPos(void *hwnd, void *insertAfter, int32_t x, int32_t y,
                 int32_t cx, int32_t cy, uint32_t flags)
{
    unsigned int w = cx > 0 ? cx : 1, h = cy > 0 ? cy : 1;
    Display *d = enter();

    if (d && !(flags & 3))
        XMoveResizeWindow(d, W(hwnd), x, y, w, h);
    else if (d && !(flags & 2))
        XMoveWindow(d, W(hwnd), x, y);
    else if (d && !(flags & 1))
        XResizeWindow(d, W(hwnd), w, h);
    return leave() ? 0 : 1;
}

/* RegisterWindowMessageW: hashes the name into 0xC000-0xFFFF (same name, same number). */
uint32_t RegisterWindowMessageW(const uint16_t *name)
{
    uint32_t h = 2166136261u;

    while (name && *name)
        h = (h ^ *name++) * 16777619u;
    return 0xC000 | (h & 0x3FFF);
}

/* FindWindowW: there is no Explorer desktop (Progman/WorkerW) here. */
void *FindWindowW(const uint16_t *className, const uint16_t *title)
{
    return NULL;
}

/* FindWindowExW: no SHELLDLL_DefView/SysListView32 here either. */
void *FindWindowExW(void *parent, void *childAfter, const uint16_t *className,
                    const uint16_t *title)
{
    return NULL;
}

/* SHAppBarMessage: accepts everything; the proposed rectangle stays as it is. */
uintptr_t SHAppBarMessage(uint32_t message, APPBARDATA *data)
{
    return 1;
}

/* ExtractIconExW: no icons to extract here. */
uint32_t ExtractIconExW(const uint16_t *file, int32_t index, void **large,
                        void **small, uint32_t count)
{
    return 0;
}
