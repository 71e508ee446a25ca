/* Stand-in for user32.dll (Windows) on Linux/Mono, built as libuser32.so with Xlib and XRes.
 * Covers the calls EvteZo P/Invokes: EnumWindows, IsWindowVisible, GetWindowText,
 * GetWindowTextLength, GetWindowThreadProcessId, ShutdownBlockReasonCreate/Destroy.
 * An HWND is an X window id. Strings are UTF-16 (the C# side uses CharSet.Unicode). */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/extensions/XRes.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
typedef void *HWND;
typedef BOOL (*EnumWindowsProc)(HWND, intptr_t);

static Display *dpy;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static XErrorHandler prev_handler;

/* Vanished windows give BadWindow on our display: ignore those, pass the rest on. */
static int on_error(Display *d, XErrorEvent *e)
{
    if (d == dpy && e->error_code == BadWindow) return 0;
    return prev_handler ? prev_handler(d, e) : 0;
}

/* Takes the lock; returns the display or NULL (lock released) if X is unavailable. */
static Display *acquire(void)
{
    pthread_mutex_lock(&lock);
    if (!dpy) dpy = XOpenDisplay(NULL);
    if (!dpy) { pthread_mutex_unlock(&lock); return NULL; }
    /* Re-assert our handler each call: Mono's WinForms installs its own later. */
    XErrorHandler h = XSetErrorHandler(on_error);
    if (h != on_error) prev_handler = h;
    return dpy;
}
static void release(void) { pthread_mutex_unlock(&lock); }

/* UTF-8 (or Latin-1) bytes to UTF-16; writes at most cap units, returns the full length. */
static int to_utf16(const unsigned char *s, size_t n, int latin1, uint16_t *out, int cap)
{
    int len = 0;
    for (size_t i = 0; i < n; ) {
        uint32_t c = s[i];
        if (latin1 || c < 0x80) { i++; }
        else {
            int k = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
            c &= k == 3 ? 0x07 : k == 2 ? 0x0F : 0x1F;
            int ok = k > 0 && i + k < n;
            for (int j = 1; ok && j <= k; j++) ok = (s[i + j] & 0xC0) == 0x80;
            if (!ok) { i++; c = 0xFFFD; }
            else { for (int j = 1; j <= k; j++) c = (c << 6) | (s[i + j] & 0x3F); i += k + 1; }
        }
        if (c >= 0x10000) {
            c -= 0x10000;
            if (len < cap) out[len] = 0xD800 | (c >> 10);
            len++;
            c = 0xDC00 | (c & 0x3FF);
        }
        if (len < cap) out[len] = (uint16_t)c;
        len++;
    }
    return len;
}

/* Title of w as UTF-16 (_NET_WM_NAME, else WM_NAME). Call with the lock held. */
static int title16(Window w, uint16_t *out, int cap)
{
    static Atom net_wm_name, utf8;
    if (!net_wm_name) {
        net_wm_name = XInternAtom(dpy, "_NET_WM_NAME", False);
        utf8 = XInternAtom(dpy, "UTF8_STRING", False);
    }
    Atom type; int fmt; unsigned long n, after; unsigned char *data = NULL; int len = 0;
    if (XGetWindowProperty(dpy, w, net_wm_name, 0, 65536, False, utf8, &type, &fmt, &n, &after, &data) == Success
        && data && type == utf8 && fmt == 8 && n > 0) {
        len = to_utf16(data, n, 0, out, cap);
        XFree(data);
        return len;
    }
    if (data) XFree(data);
    XTextProperty tp;
    if (XGetWMName(dpy, w, &tp) && tp.value) {
        if (tp.encoding == XA_STRING) len = to_utf16(tp.value, tp.nitems, 1, out, cap);
        else if (tp.encoding == utf8) len = to_utf16(tp.value, tp.nitems, 0, out, cap);
        else {  /* COMPOUND_TEXT and others: let Xlib convert, else take the bytes as Latin-1 */
            char **list = NULL; int count = 0;
            if (Xutf8TextPropertyToTextList(dpy, &tp, &list, &count) == Success && count > 0) {
                len = to_utf16((unsigned char *)list[0], strlen(list[0]), 0, out, cap);
                XFreeStringList(list);
            } else len = to_utf16(tp.value, tp.nitems, 1, out, cap);
        }
        XFree(tp.value);
    }
    return len;
}

/* A root child without a title may be a window manager's frame: use its titled child. */
static Window app_window(Window top)
{
    if (title16(top, NULL, 0) > 0) return top;
    Window root, parent, *kids = NULL, found = top; unsigned int n = 0;
    if (XQueryTree(dpy, top, &root, &parent, &kids, &n)) {
        for (unsigned int i = 0; i < n; i++)
            if (title16(kids[i], NULL, 0) > 0) { found = kids[i]; break; }
        if (kids) XFree(kids);
    }
    return found;
}

BOOL EnumWindows(EnumWindowsProc cb, intptr_t lParam)
{
    if (!cb || !acquire()) return 1;
    Window root, parent, *kids = NULL, *list = NULL; unsigned int n = 0;
    if (XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &kids, &n) && n > 0) {
        list = malloc(n * sizeof(Window));
        /* XQueryTree lists bottom-to-top; Windows enumerates top-most first. */
        for (unsigned int i = 0; list && i < n; i++) list[i] = app_window(kids[n - 1 - i]);
    }
    if (kids) XFree(kids);
    release();  /* the callback calls back into this library */
    for (unsigned int i = 0; list && i < n; i++)
        if (!cb((HWND)(uintptr_t)list[i], lParam)) break;
    free(list);
    return 1;
}

BOOL IsWindowVisible(HWND hwnd)
{
    if (!acquire()) return 0;
    XWindowAttributes a;
    BOOL r = XGetWindowAttributes(dpy, (Window)(uintptr_t)hwnd, &a) && a.map_state == IsViewable;
    release();
    return r;
}

int GetWindowTextLength(HWND hwnd)
{
    if (!acquire()) return 0;
    int n = title16((Window)(uintptr_t)hwnd, NULL, 0);
    release();
    return n;
}

int GetWindowText(HWND hwnd, uint16_t *buf, int max)
{
    if (!buf || max <= 0) return 0;
    buf[0] = 0;
    if (!acquire()) return 0;
    int n = title16((Window)(uintptr_t)hwnd, buf, max - 1);
    release();
    if (n > max - 1) n = max - 1;
    buf[n] = 0;
    return n;
}

/* pid of the X client that created w, from the X-Resource extension (0 if unknown).
 * Call with the lock held. */
static uint32_t client_pid(Window w)
{
    int ev, err; uint32_t p = 0;
    if (!XResQueryExtension(dpy, &ev, &err)) return 0;
    XResClientIdSpec spec = { w, XRES_CLIENT_ID_PID_MASK };
    long count = 0; XResClientIdValue *ids = NULL;
    if (XResQueryClientIds(dpy, 1, &spec, &count, &ids) == Success) {
        for (long i = 0; i < count && !p; i++) {
            pid_t v = XResGetClientPid(&ids[i]);
            if (v > 0) p = (uint32_t)v;
        }
        XResClientIdsDestroy(count, ids);
    }
    return p;
}

/* pid from _NET_WM_PID, else from the X server's record of the window's client (Mono's WinForms
 * and plain Xt programs set no _NET_WM_PID); the "thread id" returned is the pid, or 0. */
uint32_t GetWindowThreadProcessId(HWND hwnd, int32_t *pid)
{
    uint32_t p = 0;
    if (acquire()) {
        Atom type; int fmt; unsigned long n, after; unsigned char *data = NULL;
        Atom a = XInternAtom(dpy, "_NET_WM_PID", False);
        if (XGetWindowProperty(dpy, (Window)(uintptr_t)hwnd, a, 0, 1, False, XA_CARDINAL,
                               &type, &fmt, &n, &after, &data) == Success
            && data && type == XA_CARDINAL && fmt == 32 && n == 1)
            p = (uint32_t)*(unsigned long *)data;  /* format-32 items are longs in Xlib */
        if (data) XFree(data);
        if (!p) p = client_pid((Window)(uintptr_t)hwnd);
        release();
    }
    if (pid) *pid = (int32_t)p;
    return p;
}

BOOL ShutdownBlockReasonCreate(HWND hwnd, const uint16_t *reason) { (void)hwnd; (void)reason; return 1; }
BOOL ShutdownBlockReasonDestroy(HWND hwnd) { (void)hwnd; return 1; }
