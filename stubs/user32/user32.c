/*
 * Stand-in for Windows' user32.dll under Mono on X11 (built as libuser32.so). It holds only the
 * calls LightTranslate makes and does each on the X server: key and button state, the focused
 * top-level window, its owner's pid (X-Resource) and title, the CLIPBOARD owner and a sequence
 * number that changes whenever that owner is set (XFixes), global hotkeys delivered as WM_HOTKEY
 * through Mono's posted-message ClientMessage, PrintWindow into the GDI+ graphics behind an HDC,
 * and the caption drag of a window. A window handle is an X window id, as under Mono's X11 driver.
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <X11/extensions/XRes.h>
#include <X11/extensions/Xfixes.h>
#include <dlfcn.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef unsigned int UINT;
typedef uint16_t WCHAR;
typedef void *HWND;

#define WM_HOTKEY 0x0312
#define WM_NCLBUTTONDOWN 0x00A1
#define HTCAPTION 2
#define MOD_ALT 0x1
#define MOD_CONTROL 0x2
#define MOD_SHIFT 0x4

/* Queries from the program's threads share one connection under a lock. */
static pthread_mutex_t query_lock = PTHREAD_MUTEX_INITIALIZER;
static Display *query;

static Display *open_query(void)
{
    pthread_mutex_lock(&query_lock);
    if (!query) query = XOpenDisplay(NULL);
    if (!query) pthread_mutex_unlock(&query_lock);
    return query;
}

static void close_query(void) { pthread_mutex_unlock(&query_lock); }

/* The child of the root window that holds w, or 0. */
static Window toplevel(Display *d, Window w)
{
    Window root = DefaultRootWindow(d), root_return, parent, *children;
    unsigned int count;
    while (w && w != root) {
        if (!XQueryTree(d, w, &root_return, &parent, &children, &count)) return 0;
        if (children) XFree(children);
        if (parent == root) return w;
        w = parent;
    }
    return 0;
}

short GetAsyncKeyState(int key)
{
    Display *d = open_query();
    int down = 0;
    if (!d) return 0;
    if (key == 0x01) {
        Window root, child;
        int rx, ry, wx, wy;
        unsigned int mask = 0;
        XQueryPointer(d, DefaultRootWindow(d), &root, &child, &rx, &ry, &wx, &wy, &mask);
        down = (mask & Button1Mask) != 0;
    } else {
        KeySym syms[2] = { 0, 0 };
        char keys[32];
        if (key == 0x10) { syms[0] = XK_Shift_L; syms[1] = XK_Shift_R; }
        else if (key == 0x11) { syms[0] = XK_Control_L; syms[1] = XK_Control_R; }
        else if (key == 0x12) { syms[0] = XK_Alt_L; syms[1] = XK_Alt_R; }
        else if (key == 0x1B) syms[0] = XK_Escape;
        XQueryKeymap(d, keys);
        for (int i = 0; i < 2; i++) {
            KeyCode code = syms[i] ? XKeysymToKeycode(d, syms[i]) : 0;
            if (code && (keys[code / 8] & (1 << (code % 8)))) down = 1;
        }
    }
    close_query();
    return down ? (short)0x8000 : 0;
}

HWND GetForegroundWindow(void)
{
    Display *d = open_query();
    Window focus = 0, root = 0, child = 0;
    int revert, rx, ry, wx, wy;
    unsigned int mask;
    if (!d) return 0;
    XGetInputFocus(d, &focus, &revert);
    /* When focus follows the pointer, the window under the pointer has the keyboard. */
    if (focus == PointerRoot || focus == None || focus == DefaultRootWindow(d)) {
        XQueryPointer(d, DefaultRootWindow(d), &root, &child, &rx, &ry, &wx, &wy, &mask);
        focus = child;
    }
    focus = toplevel(d, focus);
    close_query();
    return (HWND)(uintptr_t)focus;
}

/* X has no threads of windows: the owning client's pid answers for both. */
UINT GetWindowThreadProcessId(HWND window, UINT *pid)
{
    Display *d = open_query();
    UINT found = 0;
    if (d && window) {
        XResClientIdSpec spec = { (XID)(uintptr_t)window, XRES_CLIENT_ID_PID_MASK };
        long count = 0;
        XResClientIdValue *values = NULL;
        if (XResQueryClientIds(d, 1, &spec, &count, &values) == Success) {
            for (long i = 0; i < count; i++)
                if (XResGetClientIdType(&values[i]) == XRES_CLIENT_ID_PID) found = (UINT)XResGetClientPid(&values[i]);
            XResClientIdsDestroy(count, values);
        }
    }
    if (d) close_query();
    if (pid) *pid = found;
    return found;
}

/* Copies the window's title (_NET_WM_NAME, else WM_NAME) as UTF-16 and returns its length. */
int GetWindowText(HWND window, WCHAR *text, int count)
{
    Display *d = open_query();
    unsigned char *name = NULL;
    int length = 0;
    if (!d) return 0;
    if (window) {
        Atom type;
        int format;
        unsigned long items, after;
        if (XGetWindowProperty(d, (Window)(uintptr_t)window, XInternAtom(d, "_NET_WM_NAME", False), 0, 4096, False,
                XInternAtom(d, "UTF8_STRING", False), &type, &format, &items, &after, &name) != Success || !name) {
            char *plain = NULL;
            if (XFetchName(d, (Window)(uintptr_t)window, &plain) && plain) name = (unsigned char *)plain;
        }
    }
    close_query();
    if (!name) { if (count > 0) text[0] = 0; return 0; }
    for (unsigned char *p = name; *p && length < count - 1; ) {
        unsigned int c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
        while (more-- > 0 && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000 && length < count - 2) {
            c -= 0x10000;
            text[length++] = (WCHAR)(0xD800 + (c >> 10));
            text[length++] = (WCHAR)(0xDC00 + (c & 0x3FF));
        } else if (c < 0x10000) text[length++] = (WCHAR)c;
        else break;
    }
    if (count > 0) text[length] = 0;
    XFree(name);
    return length;
}

HWND GetClipboardOwner(void)
{
    Display *d = open_query();
    Window owner;
    if (!d) return 0;
    owner = XGetSelectionOwner(d, XInternAtom(d, "CLIPBOARD", False));
    close_query();
    return (HWND)(uintptr_t)owner;
}

/*
 * A second connection, read by its own thread, receives the XFixes notices of new CLIPBOARD owners
 * and the presses of the grabbed hotkeys.
 */
static pthread_mutex_t event_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_once_t event_once = PTHREAD_ONCE_INIT;
static Display *events;
static int fixes_event;
static volatile UINT sequence = 1;

struct hotkey { HWND window; int id; UINT modifiers, key; KeyCode code; unsigned int mask; };
static struct hotkey hotkeys[16];
static int hotkey_count;
/* The grab is repeated with Caps Lock and Num Lock, whose state must not matter. */
static const unsigned int lock_masks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };

static void post_hotkey(const struct hotkey *h)
{
    XEvent message;
    memset(&message, 0, sizeof message);
    message.xclient.type = ClientMessage;
    message.xclient.window = (Window)(uintptr_t)h->window;
    message.xclient.message_type = XInternAtom(events, "_SWF_PostMessageAtom", False);
    message.xclient.format = 32;
    message.xclient.data.l[0] = (long)(uintptr_t)h->window;
    message.xclient.data.l[1] = WM_HOTKEY;
    message.xclient.data.l[2] = h->id;
    message.xclient.data.l[3] = (long)((h->modifiers & 0xF) | (h->key << 16));
    XSendEvent(events, message.xclient.window, False, NoEventMask, &message);
    XFlush(events);
}

static void *read_events(void *unused)
{
    struct pollfd fd = { ConnectionNumber(events), POLLIN, 0 };
    (void)unused;
    for (;;) {
        pthread_mutex_lock(&event_lock);
        while (XPending(events)) {
            XEvent event;
            XNextEvent(events, &event);
            if (event.type == fixes_event + XFixesSelectionNotify) sequence++;
            else if (event.type == KeyPress) {
                unsigned int state = event.xkey.state & (ShiftMask | ControlMask | Mod1Mask);
                for (int i = 0; i < hotkey_count; i++)
                    if (hotkeys[i].code == event.xkey.keycode && hotkeys[i].mask == state) post_hotkey(&hotkeys[i]);
            }
        }
        pthread_mutex_unlock(&event_lock);
        poll(&fd, 1, 100);
    }
    return NULL;
}

static void start_events(void)
{
    int error_base;
    pthread_t thread;
    events = XOpenDisplay(NULL);
    if (!events) return;
    if (XFixesQueryExtension(events, &fixes_event, &error_base))
        XFixesSelectSelectionInput(events, DefaultRootWindow(events), XInternAtom(events, "CLIPBOARD", False),
            XFixesSetSelectionOwnerNotifyMask);
    XSync(events, False);
    pthread_create(&thread, NULL, read_events, NULL);
    pthread_detach(thread);
}

UINT GetClipboardSequenceNumber(void)
{
    pthread_once(&event_once, start_events);
    return sequence;
}

static int refused;
static int note_refusal(Display *d, XErrorEvent *error)
{
    (void)d;
    if (error->error_code == BadAccess) refused = 1;
    return 0;
}

static void grab(const struct hotkey *h, int on)
{
    for (unsigned int i = 0; i < sizeof lock_masks / sizeof lock_masks[0]; i++) {
        if (on) XGrabKey(events, h->code, h->mask | lock_masks[i], DefaultRootWindow(events), False, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(events, h->code, h->mask | lock_masks[i], DefaultRootWindow(events));
    }
}

BOOL RegisterHotKey(HWND window, int id, UINT modifiers, UINT key)
{
    struct hotkey h;
    XErrorHandler previous;
    pthread_once(&event_once, start_events);
    if (!events || hotkey_count == (int)(sizeof hotkeys / sizeof hotkeys[0])) return 0;
    h.window = window; h.id = id; h.modifiers = modifiers; h.key = key;
    h.mask = (modifiers & MOD_ALT ? Mod1Mask : 0) | (modifiers & MOD_CONTROL ? ControlMask : 0) | (modifiers & MOD_SHIFT ? ShiftMask : 0);
    pthread_mutex_lock(&event_lock);
    /* Virtual-key codes of letters and digits are their upper-case ASCII codes. */
    h.code = XKeysymToKeycode(events, key >= 'A' && key <= 'Z' ? XK_a + (key - 'A') : key);
    refused = 0;
    previous = XSetErrorHandler(note_refusal);
    grab(&h, 1);
    XSync(events, False);
    XSetErrorHandler(previous);
    if (refused || !h.code) { grab(&h, 0); XSync(events, False); }
    else hotkeys[hotkey_count++] = h;
    pthread_mutex_unlock(&event_lock);
    return !refused && h.code;
}

BOOL UnregisterHotKey(HWND window, int id)
{
    BOOL found = 0;
    pthread_once(&event_once, start_events);
    if (!events) return 0;
    pthread_mutex_lock(&event_lock);
    for (int i = 0; i < hotkey_count; i++)
        if (hotkeys[i].window == window && hotkeys[i].id == id) {
            grab(&hotkeys[i], 0);
            hotkeys[i--] = hotkeys[--hotkey_count];
            found = 1;
        }
    XSync(events, False);
    pthread_mutex_unlock(&event_lock);
    return found;
}

/* Under libgdiplus the HDC from Graphics.GetHdc is the GpGraphics itself. */
BOOL PrintWindow(HWND window, void *hdc, UINT flags)
{
    typedef int (*create_t)(int, int, int, int, unsigned char *, void **);
    typedef int (*draw_t)(void *, void *, int, int);
    typedef int (*dispose_t)(void *);
    typedef int (*dc_t)(void *, void *);
    Display *d = open_query();
    XImage *image = NULL;
    XWindowAttributes attributes;
    void *gdiplus, *bitmap = NULL;
    BOOL done = 0;
    Window top;
    (void)flags;
    if (!d) return 0;
    top = toplevel(d, (Window)(uintptr_t)window);
    if (!top) top = (Window)(uintptr_t)window;
    if (XGetWindowAttributes(d, top, &attributes) && attributes.map_state == IsViewable)
        image = XGetImage(d, top, 0, 0, attributes.width, attributes.height, AllPlanes, ZPixmap);
    close_query();
    if (!image) return 0;
    gdiplus = dlopen("libgdiplus.so.0", RTLD_NOW);
    if (gdiplus && image->bits_per_pixel == 32) {
        create_t create = (create_t)dlsym(gdiplus, "GdipCreateBitmapFromScan0");
        draw_t draw = (draw_t)dlsym(gdiplus, "GdipDrawImageI");
        dispose_t dispose = (dispose_t)dlsym(gdiplus, "GdipDisposeImage");
        dc_t release = (dc_t)dlsym(gdiplus, "GdipReleaseDC"), get = (dc_t)dlsym(gdiplus, "GdipGetDC");
        void *dc;
        /* A 24-bit ZPixmap is BGRX; made opaque it is PixelFormat32bppARGB (0x26200A). The graphics
         * refuses to draw while its DC is out, so it is handed back for the drawing and taken again. */
        for (int y = 0; y < image->height; y++)
            for (int x = 0; x < image->width; x++) image->data[y * image->bytes_per_line + x * 4 + 3] = (char)0xFF;
        if (create && draw && dispose && release && get && create(image->width, image->height, image->bytes_per_line, 0x26200A,
                (unsigned char *)image->data, &bitmap) == 0) {
            release(hdc, hdc);
            done = draw(hdc, bitmap, 0, 0) == 0;
            get(hdc, &dc);
            dispose(bitmap);
        }
    }
    XDestroyImage(image);
    return done;
}

/* A caption drag moves the window with the pointer until the left button is up, as Windows does. */
intptr_t SendMessage(HWND window, int message, intptr_t w, intptr_t l)
{
    Display *d;
    Window top, root, child;
    int px, py, wx, wy, x, y;
    unsigned int mask, width, height, border, depth;
    (void)l;
    if (message != WM_NCLBUTTONDOWN || w != HTCAPTION || !(d = open_query())) return 0;
    top = toplevel(d, (Window)(uintptr_t)window);
    if (!top || !XGetGeometry(d, top, &root, &x, &y, &width, &height, &border, &depth)) { close_query(); return 0; }
    XQueryPointer(d, root, &root, &child, &px, &py, &wx, &wy, &mask);
    close_query();
    while (mask & Button1Mask) {
        int nx, ny;
        usleep(10000);
        d = open_query();
        if (!d) break;
        XQueryPointer(d, root, &root, &child, &nx, &ny, &wx, &wy, &mask);
        XMoveWindow(d, top, x + nx - px, y + ny - py);
        XFlush(d);
        close_query();
    }
    return 0;
}

BOOL ReleaseCapture(void) { return 1; }

BOOL SetProcessDPIAware(void) { return 1; }
