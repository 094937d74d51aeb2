/* Stand-in for user32.dll: the calls of the window, process and display bridges (the main window
 * makes its own only on Windows). A window handle is an X11 window id: position, size, show state,
 * stacking, style and messages act on the real window on the X display ($DISPLAY, through libX11).
 * Monitors are the X screens of the display (the default screen is the primary,
 * \\.\DISPLAY<screen + 1>, enumerated first; the others lie to its right). What X has no notion of,
 * the DPI scale step and the refresh rate a program sets, is kept in a state file shared by every
 * process of a run: $BRARONO_DISPLAY_STATE, default $TMPDIR/brarono-display, a line per monitor
 * "DISPLAY<n> <scale step offset from the recommended one> <refresh rate Hz>". */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>

#define MAX_MONITORS 16
#define HWND_TOP ((intptr_t)0)
#define HWND_TOPMOST ((intptr_t)-1)
#define HWND_NOTOPMOST ((intptr_t)-2)
#define SWP_NOSIZE 0x0001
#define SWP_NOMOVE 0x0002
#define SWP_NOZORDER 0x0004
#define SWP_SHOWWINDOW 0x0040
#define SW_MINIMIZE 6
#define SW_RESTORE 9
#define WM_SYSCOMMAND 0x0112
#define SC_RESTORE 0xF120
#define GWL_STYLE (-16)
#define WS_SIZEFRAME 0x00040000L
#define WS_OVERLAPPEDWINDOW 0x00CF0000L
#define WS_VISIBLE 0x10000000L
#define WS_MINIMIZE 0x20000000L
#define MONITORINFOF_PRIMARY 1
#define ERROR_SUCCESS 0
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define DISP_CHANGE_SUCCESSFUL 0
#define DISP_CHANGE_BADMODE (-2)
#define DISP_CHANGE_BADPARAM (-5)
#define DM_POSITION 0x00000020
#define DM_PELSWIDTH 0x00080000
#define DM_PELSHEIGHT 0x00100000
#define DM_DISPLAYFLAGS 0x00200000
#define DM_DISPLAYFREQUENCY 0x00400000
#define ENUM_CURRENT_SETTINGS 0xFFFFFFFFu
#define HMONITOR_BASE 0x10000

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { uint32_t low; int32_t high; } LUID;
typedef struct { int32_t cbSize; RECT rcMonitor, rcWork; uint32_t dwFlags; uint16_t szDevice[32]; } MONITORINFOEXW;
typedef int32_t (*MONITORENUMPROC)(intptr_t monitor, intptr_t hdc, RECT* rect, intptr_t data);

typedef struct { int32_t type, size; LUID adapter; uint32_t id; } DC_HEADER;
typedef struct { DC_HEADER header; int32_t min_rel, cur_rel, max_rel; } DC_DPI_GET;
typedef struct { DC_HEADER header; int32_t rel; } DC_DPI_SET;
typedef struct { DC_HEADER header; uint16_t gdi_name[32]; } DC_SOURCE_NAME;
typedef struct { DC_HEADER header; uint32_t flags, output_technology; uint16_t edid_manufacture, edid_product;
                 uint32_t connector; uint16_t friendly_name[64]; uint16_t device_path[128]; } DC_TARGET_NAME;
typedef struct
{
    LUID source_adapter; uint32_t source_id, source_mode, source_status;
    LUID target_adapter; uint32_t target_id, target_mode, output_technology, rotation, scaling;
    uint32_t refresh_num, refresh_den, scan_line_ordering; int32_t target_available; uint32_t target_status;
    uint32_t flags;
} DC_PATH;
typedef struct
{
    uint32_t info_type, id; LUID adapter;
    union { struct { uint32_t width, height, pixel_format; int32_t x, y; } source; uint8_t pad[48]; } mode;
} DC_MODE;
typedef struct
{
    uint16_t dmDeviceName[32];
    uint16_t dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    uint32_t dmFields;
    int32_t dmPositionX, dmPositionY; uint32_t dmDisplayOrientation, dmDisplayFixedOutput;
    int16_t dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    uint16_t dmFormName[32];
    uint16_t dmLogPixels;
    uint32_t dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
    uint32_t dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
} DEVMODEW;

/* One monitor: an X screen, where it lies on the desktop, and its kept settings. */
typedef struct { int screen, x, y, w, h, mmw, mmh, depth, rel, hz; } MONITOR;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static __thread intptr_t dpi_context = -4; /* per monitor aware v2, the process default */

static const int dpi_steps[] = { 100, 125, 150, 175, 200, 225, 250, 300, 350, 400, 450, 500 };
#define DPI_STEPS ((int)(sizeof dpi_steps / sizeof dpi_steps[0]))

/* ---- the X display ---- */

static Display* dpy;
static int x_failed;
static int (*previous_handler)(Display*, XErrorEvent*);

/* Errors on this stand-in's own connection fail the call; others go to the process's handler. */
static int on_x_error(Display* d, XErrorEvent* e)
{
    if (d == dpy) { x_failed = 1; return 0; }
    return previous_handler ? previous_handler(d, e) : 0;
}

static Display* x_display(void)
{
    if (!dpy && (dpy = XOpenDisplay(NULL)) != NULL)
        previous_handler = XSetErrorHandler(on_x_error);
    return dpy;
}

static Atom atom(const char* name) { return XInternAtom(dpy, name, False); }

/* The window's attributes; 0 when the handle is no window of the display. */
static int window_attributes(intptr_t hwnd, XWindowAttributes* wa)
{
    if (hwnd == 0 || !x_display()) return 0;
    x_failed = 0;
    int ok = XGetWindowAttributes(dpy, (Window)hwnd, wa);
    XSync(dpy, False);
    return ok && !x_failed;
}

/* A window manager manages the screen when it owns the WM_S<n> selection. */
static int managed(int screen)
{
    char name[32];
    snprintf(name, sizeof name, "WM_S%d", screen);
    return XGetSelectionOwner(dpy, atom(name)) != None;
}

/* ---- monitors and their kept settings ---- */

static const char* state_path(void)
{
    static char path[4096];
    const char* env = getenv("BRARONO_DISPLAY_STATE");
    if (env && *env) return env;
    const char* tmp = getenv("TMPDIR");
    snprintf(path, sizeof path, "%s/brarono-display", tmp && *tmp ? tmp : "/tmp");
    return path;
}

/* The recommended step follows the screen's physical DPI; the largest keeps 1024x720 pixels. */
static int recommended_index(const MONITOR* m)
{
    int percent = m->mmw > 0 ? (int)(m->w * 25.4 * 100 / 96 / m->mmw) : 100, idx = 0;
    for (int i = 0; i < DPI_STEPS; i++) if (dpi_steps[i] <= percent) idx = i;
    return idx;
}

static int maximum_index(const MONITOR* m)
{
    int idx = 0;
    for (int i = 0; i < DPI_STEPS; i++)
        if (m->w * 100 / dpi_steps[i] >= 1024 && m->h * 100 / dpi_steps[i] >= 720) idx = i;
    int rec = recommended_index(m);
    return idx < rec ? rec : idx;
}

static int current_percent(const MONITOR* m)
{
    int idx = recommended_index(m) + m->rel;
    if (idx < 0) idx = 0;
    if (idx > maximum_index(m)) idx = maximum_index(m);
    return dpi_steps[idx];
}

/* The monitors in enumeration order (primary first), with the kept settings read back. */
static int load_monitors(MONITOR* out)
{
    if (!x_display()) return 0;
    int count = ScreenCount(dpy), primary = DefaultScreen(dpy), n = 0, x = 0;
    if (count > MAX_MONITORS) count = MAX_MONITORS;
    for (int k = 0; k < count; k++)
    {
        int s = k == 0 ? primary : (k <= primary ? k - 1 : k);
        MONITOR* m = &out[n++];
        m->screen = s; m->x = x; m->y = 0;
        m->w = DisplayWidth(dpy, s); m->h = DisplayHeight(dpy, s);
        m->mmw = DisplayWidthMM(dpy, s); m->mmh = DisplayHeightMM(dpy, s);
        m->depth = DefaultDepth(dpy, s);
        m->rel = 0; m->hz = 60;
        x += m->w;
    }
    FILE* f = fopen(state_path(), "r");
    if (f)
    {
        char name[64]; int rel, hz;
        while (fscanf(f, "%63s %d %d", name, &rel, &hz) == 3)
            for (int i = 0; i < n; i++)
                if (strncmp(name, "DISPLAY", 7) == 0 && atoi(name + 7) == out[i].screen + 1) { out[i].rel = rel; out[i].hz = hz; }
        fclose(f);
    }
    return n;
}

static int save_monitors(const MONITOR* ms, int n)
{
    char tmp[4200];
    snprintf(tmp, sizeof tmp, "%s.%d", state_path(), (int)getpid());
    FILE* f = fopen(tmp, "w");
    if (!f) return 0;
    for (int i = 0; i < n; i++) fprintf(f, "DISPLAY%d %d %d\n", ms[i].screen + 1, ms[i].rel, ms[i].hz);
    fclose(f);
    return rename(tmp, state_path()) == 0;
}

static int monitor_of_screen(const MONITOR* ms, int n, int screen)
{
    for (int i = 0; i < n; i++) if (ms[i].screen == screen) return i;
    return -1;
}

static int monitor_of_handle(const MONITOR* ms, int n, intptr_t hmon)
{
    return hmon >= HMONITOR_BASE ? monitor_of_screen(ms, n, (int)(hmon - HMONITOR_BASE)) : -1;
}

/* The adapter is the X display: its LUID is the display number plus one. */
static LUID adapter_luid(void)
{
    const char* name = DisplayString(dpy);
    const char* colon = name ? strrchr(name, ':') : NULL;
    LUID luid = { (uint32_t)(colon ? atoi(colon + 1) : 0) + 1, 0 };
    return luid;
}

static void to_wide(uint16_t* out, int max, const char* text)
{
    int n = 0;
    for (; text[n] && n < max - 1; n++) out[n] = (uint8_t)text[n];
    out[n] = 0;
}

static void device_name(char* out, size_t size, int screen) { snprintf(out, size, "\\\\.\\DISPLAY%d", screen + 1); }

/* UTF-16 to UTF-8, for window titles and class names. */
static void to_utf8(char* out, size_t size, const uint16_t* text)
{
    size_t n = 0;
    for (; text && *text && n + 4 < size; text++)
    {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (text[1] - 0xDC00); text++; }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | ((c >> 12) & 0x3F)); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

/* ---- windows ---- */

/* The window's rectangle on the desktop: its place (border included) on its screen's root plus the
 * monitor's place. */
static int window_rect(intptr_t hwnd, RECT* r, int* screen)
{
    XWindowAttributes wa;
    MONITOR ms[MAX_MONITORS];
    if (!window_attributes(hwnd, &wa)) return 0;
    int x = 0, y = 0, s = XScreenNumberOfScreen(wa.screen), n = load_monitors(ms), i = monitor_of_screen(ms, n, s);
    Window child;
    XTranslateCoordinates(dpy, (Window)hwnd, wa.root, -wa.border_width, -wa.border_width, &x, &y, &child);
    if (i >= 0) { x += ms[i].x; y += ms[i].y; }
    r->left = x; r->top = y; r->right = x + wa.width; r->bottom = y + wa.height;
    if (screen) *screen = s;
    return 1;
}

/* Adds or removes _NET_WM_STATE_ABOVE: through the window manager when one runs, else on the window. */
static void set_above(intptr_t hwnd, XWindowAttributes* wa, int above)
{
    Atom state = atom("_NET_WM_STATE"), value = atom("_NET_WM_STATE_ABOVE");
    if (managed(XScreenNumberOfScreen(wa->screen)) && wa->map_state != IsUnmapped)
    {
        XEvent e = { 0 };
        e.xclient.type = ClientMessage; e.xclient.window = (Window)hwnd; e.xclient.message_type = state;
        e.xclient.format = 32; e.xclient.data.l[0] = above ? 1 : 0; e.xclient.data.l[1] = (long)value; e.xclient.data.l[3] = 1;
        XSendEvent(dpy, wa->root, False, SubstructureRedirectMask | SubstructureNotifyMask, &e);
    }
    else if (above)
        XChangeProperty(dpy, (Window)hwnd, state, XA_ATOM, 32, PropModeReplace, (unsigned char*)&value, 1);
    else
        XDeleteProperty(dpy, (Window)hwnd, state);
}

/* Iconic when the window manager says so, or, with none, when the window was taken off the screen. */
static int iconic(intptr_t hwnd, XWindowAttributes* wa)
{
    Atom type; int format; unsigned long count, after; unsigned char* data = NULL; int result = 0;
    if (!managed(XScreenNumberOfScreen(wa->screen))) return wa->map_state == IsUnmapped;
    if (XGetWindowProperty(dpy, (Window)hwnd, atom("WM_STATE"), 0, 2, False, AnyPropertyType, &type, &format, &count, &after, &data) == Success && data)
    {
        result = count > 0 && format == 32 && ((long*)data)[0] == IconicState;
        XFree(data);
    }
    return result;
}

static int minimize(intptr_t hwnd)
{
    XWindowAttributes wa;
    if (!window_attributes(hwnd, &wa)) return 0;
    int screen = XScreenNumberOfScreen(wa.screen);
    if (managed(screen)) XIconifyWindow(dpy, (Window)hwnd, screen);
    else XUnmapWindow(dpy, (Window)hwnd);
    XSync(dpy, False);
    return wa.map_state == IsViewable;
}

static int restore(intptr_t hwnd)
{
    XWindowAttributes wa;
    if (!window_attributes(hwnd, &wa)) return 0;
    XMapRaised(dpy, (Window)hwnd);
    XSync(dpy, False);
    return wa.map_state == IsViewable;
}

static int resizable(intptr_t hwnd)
{
    XSizeHints hints; long supplied;
    if (!XGetWMNormalHints(dpy, (Window)hwnd, &hints, &supplied)) return 1;
    return !((hints.flags & PMinSize) && (hints.flags & PMaxSize)
             && hints.min_width == hints.max_width && hints.min_height == hints.max_height);
}

int SetWindowPos(intptr_t hwnd, intptr_t insert_after, int x, int y, int cx, int cy, uint32_t flags)
{
    XWindowAttributes wa;
    RECT r;
    int screen = 0, ok = 0;
    pthread_mutex_lock(&lock);
    if (window_attributes(hwnd, &wa) && window_rect(hwnd, &r, &screen))
    {
        MONITOR ms[MAX_MONITORS];
        int n = load_monitors(ms), i = monitor_of_screen(ms, n, screen);
        int ox = i >= 0 ? ms[i].x : 0, oy = i >= 0 ? ms[i].y : 0;
        if (!(flags & SWP_NOMOVE)) XMoveWindow(dpy, (Window)hwnd, x - ox, y - oy);
        if (!(flags & SWP_NOSIZE) && cx > 0 && cy > 0) XResizeWindow(dpy, (Window)hwnd, (unsigned)cx, (unsigned)cy);
        if (!(flags & SWP_NOZORDER))
        {
            if (insert_after == HWND_TOPMOST) set_above(hwnd, &wa, 1);
            else if (insert_after == HWND_NOTOPMOST) set_above(hwnd, &wa, 0);
            if (insert_after == HWND_TOPMOST || insert_after == HWND_TOP) XRaiseWindow(dpy, (Window)hwnd);
        }
        if (flags & SWP_SHOWWINDOW) XMapWindow(dpy, (Window)hwnd);
        x_failed = 0;
        XSync(dpy, False);
        ok = !x_failed;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int GetWindowRect(intptr_t hwnd, RECT* rect)
{
    pthread_mutex_lock(&lock);
    int ok = rect && window_rect(hwnd, rect, NULL);
    pthread_mutex_unlock(&lock);
    return ok;
}

/* The return value tells whether the window was visible before. */
int ShowWindow(intptr_t hwnd, int command)
{
    int was_visible = 0;
    pthread_mutex_lock(&lock);
    if (command == SW_MINIMIZE) was_visible = minimize(hwnd);
    else if (command == SW_RESTORE) was_visible = restore(hwnd);
    pthread_mutex_unlock(&lock);
    return was_visible;
}

int SetForegroundWindow(intptr_t hwnd)
{
    XWindowAttributes wa;
    int ok = 0;
    pthread_mutex_lock(&lock);
    if (window_attributes(hwnd, &wa))
    {
        XRaiseWindow(dpy, (Window)hwnd);
        if (wa.map_state == IsViewable) XSetInputFocus(dpy, (Window)hwnd, RevertToParent, CurrentTime);
        x_failed = 0;
        XSync(dpy, False);
        ok = !x_failed;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* A system command acts on the window; any other message reaches the window's owner as an X
 * ClientMessage "USER32_MESSAGE" with the message, wParam and lParam. */
static int deliver(intptr_t hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam)
{
    XWindowAttributes wa;
    if (msg == WM_SYSCOMMAND && (wparam & 0xFFF0) == SC_RESTORE) { restore(hwnd); return 1; }
    if (!window_attributes(hwnd, &wa)) return 0;
    XEvent e = { 0 };
    e.xclient.type = ClientMessage; e.xclient.window = (Window)hwnd; e.xclient.message_type = atom("USER32_MESSAGE");
    e.xclient.format = 32; e.xclient.data.l[0] = (long)msg; e.xclient.data.l[1] = (long)wparam; e.xclient.data.l[2] = (long)lparam;
    x_failed = 0;
    XSendEvent(dpy, (Window)hwnd, False, NoEventMask, &e);
    XSync(dpy, False);
    return !x_failed;
}

intptr_t SendMessageW(intptr_t hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam)
{
    pthread_mutex_lock(&lock);
    deliver(hwnd, msg, wparam, lparam);
    pthread_mutex_unlock(&lock);
    return 0;
}

int PostMessageW(intptr_t hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam)
{
    pthread_mutex_lock(&lock);
    int ok = deliver(hwnd, msg, wparam, lparam);
    pthread_mutex_unlock(&lock);
    return ok;
}

static int text_matches(Window w, Atom property, Atom type, const char* text)
{
    Atom actual; int format; unsigned long count, after; unsigned char* data = NULL; int result = 0;
    if (XGetWindowProperty(dpy, w, property, 0, 1024, False, type, &actual, &format, &count, &after, &data) == Success && data)
    {
        result = format == 8 && strlen(text) == count && memcmp(data, text, count) == 0;
        XFree(data);
    }
    return result;
}

static int window_matches(Window w, const char* cls, const char* title)
{
    if (title && !text_matches(w, atom("_NET_WM_NAME"), atom("UTF8_STRING"), title)
        && !text_matches(w, XA_WM_NAME, AnyPropertyType, title)) return 0;
    if (cls)
    {
        XClassHint hint = { 0 };
        int same = 0;
        if (XGetClassHint(dpy, w, &hint))
        {
            same = (hint.res_class && strcmp(hint.res_class, cls) == 0) || (hint.res_name && strcmp(hint.res_name, cls) == 0);
            if (hint.res_class) XFree(hint.res_class);
            if (hint.res_name) XFree(hint.res_name);
        }
        if (!same) return 0;
    }
    return 1;
}

/* Top-level windows (and, under a window manager, the clients in its frames), topmost first. */
static Window find_child(Window parent, int depth, int* passed, Window after, const char* cls, const char* title)
{
    Window root, up, *children = NULL, found = 0;
    unsigned int count = 0;
    if (!XQueryTree(dpy, parent, &root, &up, &children, &count)) return 0;
    for (int i = (int)count - 1; i >= 0 && !found; i--)
    {
        if (*passed && window_matches(children[i], cls, title)) found = children[i];
        else if (children[i] == after) *passed = 1;
        else if (depth > 0) found = find_child(children[i], depth - 1, passed, after, cls, title);
    }
    if (children) XFree(children);
    return found;
}

intptr_t FindWindowExW(intptr_t parent, intptr_t child_after, const uint16_t* class_name, const uint16_t* window_name)
{
    char cls[512], title[2048];
    Window found = 0;
    to_utf8(cls, sizeof cls, class_name);
    to_utf8(title, sizeof title, window_name);
    pthread_mutex_lock(&lock);
    if (x_display())
    {
        int passed = child_after == 0;
        x_failed = 0;
        if (parent) found = find_child((Window)parent, 0, &passed, (Window)child_after, class_name ? cls : NULL, window_name ? title : NULL);
        for (int s = 0; !parent && s < ScreenCount(dpy) && !found; s++)
            found = find_child(RootWindow(dpy, s), 1, &passed, (Window)child_after, class_name ? cls : NULL, window_name ? title : NULL);
        XSync(dpy, False);
    }
    pthread_mutex_unlock(&lock);
    return (intptr_t)found;
}

/* The style: an overlapped window, sizable unless its size hints fix its size, visible when on
 * the screen, minimized when iconic. Setting it changes the sizing frame only. */
intptr_t GetWindowLongPtrW(intptr_t hwnd, int index)
{
    XWindowAttributes wa;
    intptr_t style = 0;
    pthread_mutex_lock(&lock);
    if (index == GWL_STYLE && window_attributes(hwnd, &wa))
    {
        style = WS_OVERLAPPEDWINDOW & ~WS_SIZEFRAME;
        if (resizable(hwnd)) style |= WS_SIZEFRAME;
        if (wa.map_state == IsViewable) style |= WS_VISIBLE;
        if (iconic(hwnd, &wa)) style |= WS_MINIMIZE;
    }
    pthread_mutex_unlock(&lock);
    return style;
}

intptr_t SetWindowLongPtrW(intptr_t hwnd, int index, intptr_t value)
{
    intptr_t previous = GetWindowLongPtrW(hwnd, index);
    XWindowAttributes wa;
    pthread_mutex_lock(&lock);
    if (index == GWL_STYLE && window_attributes(hwnd, &wa) && ((previous ^ value) & WS_SIZEFRAME))
    {
        XSizeHints hints; long supplied;
        if (!XGetWMNormalHints(dpy, (Window)hwnd, &hints, &supplied)) memset(&hints, 0, sizeof hints);
        if (value & WS_SIZEFRAME) hints.flags &= ~(PMinSize | PMaxSize);
        else
        {
            hints.flags |= PMinSize | PMaxSize;
            hints.min_width = hints.max_width = wa.width;
            hints.min_height = hints.max_height = wa.height;
        }
        XSetWMNormalHints(dpy, (Window)hwnd, &hints);
        XSync(dpy, False);
    }
    pthread_mutex_unlock(&lock);
    return previous;
}

int GetDpiForWindow(intptr_t hwnd)
{
    XWindowAttributes wa;
    MONITOR ms[MAX_MONITORS];
    int dpi = 0;
    pthread_mutex_lock(&lock);
    if (window_attributes(hwnd, &wa))
    {
        int n = load_monitors(ms), i = monitor_of_screen(ms, n, XScreenNumberOfScreen(wa.screen));
        if (i >= 0) dpi = 96 * current_percent(&ms[i]) / 100;
    }
    pthread_mutex_unlock(&lock);
    return dpi;
}

/* ---- monitors ---- */

intptr_t MonitorFromWindow(intptr_t hwnd, uint32_t flags)
{
    XWindowAttributes wa;
    MONITOR ms[MAX_MONITORS];
    intptr_t monitor = 0;
    (void)flags;
    pthread_mutex_lock(&lock);
    int n = load_monitors(ms);
    if (window_attributes(hwnd, &wa)) monitor = HMONITOR_BASE + XScreenNumberOfScreen(wa.screen);
    else if (n > 0) monitor = HMONITOR_BASE + ms[0].screen;
    pthread_mutex_unlock(&lock);
    return monitor;
}

int GetMonitorInfoW(intptr_t hmon, MONITORINFOEXW* info)
{
    MONITOR ms[MAX_MONITORS];
    int ok = 0;
    if (!info || info->cbSize != (int)sizeof(MONITORINFOEXW)) return 0;
    pthread_mutex_lock(&lock);
    int n = load_monitors(ms), i = monitor_of_handle(ms, n, hmon);
    if (i >= 0)
    {
        RECT r = { ms[i].x, ms[i].y, ms[i].x + ms[i].w, ms[i].y + ms[i].h };
        info->rcMonitor = r;
        info->rcWork = r;
        info->dwFlags = i == 0 ? MONITORINFOF_PRIMARY : 0;
        char name[32];
        device_name(name, sizeof name, ms[i].screen);
        to_wide(info->szDevice, 32, name);
        ok = 1;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int EnumDisplayMonitors(intptr_t hdc, const RECT* clip, MONITORENUMPROC proc, intptr_t data)
{
    MONITOR ms[MAX_MONITORS];
    (void)hdc; (void)clip;
    pthread_mutex_lock(&lock);
    int n = load_monitors(ms);
    pthread_mutex_unlock(&lock);
    if (!proc || n == 0) return 0;
    for (int i = 0; i < n; i++)
    {
        RECT r = { ms[i].x, ms[i].y, ms[i].x + ms[i].w, ms[i].y + ms[i].h };
        if (!proc(HMONITOR_BASE + ms[i].screen, 0, &r, data)) break;
    }
    return 1;
}

/* A path per monitor (source and target id: the screen number) and a source mode each. */
int32_t GetDisplayConfigBufferSizes(uint32_t flags, uint32_t* paths, uint32_t* modes)
{
    MONITOR ms[MAX_MONITORS];
    (void)flags;
    if (!paths || !modes) return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    int n = load_monitors(ms);
    pthread_mutex_unlock(&lock);
    *paths = (uint32_t)n; *modes = (uint32_t)n;
    return ERROR_SUCCESS;
}

int32_t QueryDisplayConfig(uint32_t flags, uint32_t* path_count, DC_PATH* paths, uint32_t* mode_count, DC_MODE* modes, void* topology)
{
    MONITOR ms[MAX_MONITORS];
    (void)flags; (void)topology;
    if (!path_count || !mode_count || !paths || !modes) return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    int n = load_monitors(ms);
    LUID luid = n > 0 ? adapter_luid() : (LUID){ 0, 0 };
    pthread_mutex_unlock(&lock);
    if (*path_count < (uint32_t)n || *mode_count < (uint32_t)n) return ERROR_INSUFFICIENT_BUFFER;
    for (int i = 0; i < n; i++)
    {
        memset(&paths[i], 0, sizeof paths[i]);
        paths[i].source_adapter = luid; paths[i].source_id = (uint32_t)ms[i].screen; paths[i].source_mode = (uint32_t)i;
        paths[i].target_adapter = luid; paths[i].target_id = (uint32_t)ms[i].screen; paths[i].target_mode = 0xFFFFFFFFu;
        paths[i].output_technology = 0xFFFFFFFFu; paths[i].rotation = 1; paths[i].scaling = 1;
        paths[i].refresh_num = (uint32_t)ms[i].hz; paths[i].refresh_den = 1; paths[i].scan_line_ordering = 1;
        paths[i].target_available = 1; paths[i].flags = 1;
        memset(&modes[i], 0, sizeof modes[i]);
        modes[i].info_type = 1; modes[i].id = (uint32_t)ms[i].screen; modes[i].adapter = luid;
        modes[i].mode.source.width = (uint32_t)ms[i].w; modes[i].mode.source.height = (uint32_t)ms[i].h;
        modes[i].mode.source.pixel_format = ms[i].depth > 16 ? 4 : 2;
        modes[i].mode.source.x = ms[i].x; modes[i].mode.source.y = ms[i].y;
    }
    *path_count = (uint32_t)n; *mode_count = (uint32_t)n;
    return ERROR_SUCCESS;
}

/* The monitor a request names (adapter and source/target id), or -1. */
static int requested_monitor(const DC_HEADER* h, MONITOR* ms, int* n)
{
    *n = load_monitors(ms);
    if (*n == 0) return -1;
    LUID luid = adapter_luid();
    if (h->adapter.low != luid.low || h->adapter.high != luid.high) return -1;
    return monitor_of_screen(ms, *n, (int)h->id);
}

int32_t DisplayConfigGetDeviceInfo(DC_HEADER* h)
{
    MONITOR ms[MAX_MONITORS];
    int n, result = ERROR_INVALID_PARAMETER;
    if (!h) return result;
    pthread_mutex_lock(&lock);
    int i = requested_monitor(h, ms, &n);
    if (i < 0) { }
    else if (h->type == 1 && h->size == (int)sizeof(DC_SOURCE_NAME))
    {
        char name[32];
        device_name(name, sizeof name, ms[i].screen);
        to_wide(((DC_SOURCE_NAME*)h)->gdi_name, 32, name);
        result = ERROR_SUCCESS;
    }
    else if (h->type == 2 && h->size == (int)sizeof(DC_TARGET_NAME))
    {
        /* No EDID reaches X here: no friendly name, no device path. */
        DC_TARGET_NAME* t = (DC_TARGET_NAME*)h;
        memset((char*)t + sizeof(DC_HEADER), 0, sizeof *t - sizeof(DC_HEADER));
        t->output_technology = 0xFFFFFFFFu;
        result = ERROR_SUCCESS;
    }
    else if (h->type == -3 && h->size == (int)sizeof(DC_DPI_GET))
    {
        DC_DPI_GET* g = (DC_DPI_GET*)h;
        int rec = recommended_index(&ms[i]);
        g->min_rel = -rec; g->max_rel = maximum_index(&ms[i]) - rec; g->cur_rel = ms[i].rel;
        result = ERROR_SUCCESS;
    }
    else if (h->type != 1 && h->type != 2 && h->type != -3) result = ERROR_NOT_SUPPORTED;
    pthread_mutex_unlock(&lock);
    return result;
}

int32_t DisplayConfigSetDeviceInfo(DC_HEADER* h)
{
    MONITOR ms[MAX_MONITORS];
    int n, result = ERROR_INVALID_PARAMETER;
    if (!h) return result;
    pthread_mutex_lock(&lock);
    int i = requested_monitor(h, ms, &n);
    if (h->type != -4) result = ERROR_NOT_SUPPORTED;
    else if (i >= 0 && h->size == (int)sizeof(DC_DPI_SET))
    {
        int rel = ((DC_DPI_SET*)h)->rel, rec = recommended_index(&ms[i]);
        if (rel >= -rec && rel <= maximum_index(&ms[i]) - rec)
        {
            ms[i].rel = rel;
            if (save_monitors(ms, n)) result = ERROR_SUCCESS;
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* The monitor a GDI device name names (NULL: the primary), or -1. */
static int named_monitor(const uint16_t* device, MONITOR* ms, int* n)
{
    char name[64], own[32];
    *n = load_monitors(ms);
    if (!device) return *n > 0 ? 0 : -1;
    to_utf8(name, sizeof name, device);
    for (int i = 0; i < *n; i++)
    {
        device_name(own, sizeof own, ms[i].screen);
        if (strcmp(own, name) == 0) return i;
    }
    return -1;
}

/* One mode per monitor: the current one. */
int EnumDisplaySettingsW(const uint16_t* device, uint32_t mode, DEVMODEW* dm)
{
    MONITOR ms[MAX_MONITORS];
    int n, ok = 0;
    if (!dm || mode != ENUM_CURRENT_SETTINGS) return 0;
    pthread_mutex_lock(&lock);
    int i = named_monitor(device, ms, &n);
    if (i >= 0)
    {
        char name[32];
        uint16_t size = dm->dmSize;
        memset(dm, 0, sizeof *dm);
        device_name(name, sizeof name, ms[i].screen);
        to_wide(dm->dmDeviceName, 32, name);
        dm->dmSize = size ? size : (uint16_t)sizeof *dm;
        dm->dmFields = DM_POSITION | DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFLAGS | DM_DISPLAYFREQUENCY;
        dm->dmPositionX = ms[i].x; dm->dmPositionY = ms[i].y;
        dm->dmPelsWidth = (uint32_t)ms[i].w; dm->dmPelsHeight = (uint32_t)ms[i].h;
        dm->dmDisplayFrequency = (uint32_t)ms[i].hz;
        ok = 1;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* The X screen's size, depth and place stay as they are; the refresh rate is kept. */
int32_t ChangeDisplaySettingsExW(const uint16_t* device, DEVMODEW* dm, intptr_t hwnd, uint32_t flags, void* param)
{
    MONITOR ms[MAX_MONITORS];
    int n, result = DISP_CHANGE_SUCCESSFUL;
    (void)hwnd; (void)flags; (void)param;
    if (!dm) return DISP_CHANGE_SUCCESSFUL;
    pthread_mutex_lock(&lock);
    int i = named_monitor(device, ms, &n);
    if (i < 0) result = DISP_CHANGE_BADPARAM;
    else if (((dm->dmFields & DM_PELSWIDTH) && dm->dmPelsWidth != (uint32_t)ms[i].w)
             || ((dm->dmFields & DM_PELSHEIGHT) && dm->dmPelsHeight != (uint32_t)ms[i].h))
        result = DISP_CHANGE_BADMODE;
    else if ((dm->dmFields & DM_DISPLAYFREQUENCY) && dm->dmDisplayFrequency > 1
             && (int)dm->dmDisplayFrequency != ms[i].hz)
    {
        ms[i].hz = (int)dm->dmDisplayFrequency;
        if (!save_monitors(ms, n)) result = DISP_CHANGE_BADPARAM;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* ---- DPI awareness ---- */

intptr_t SetThreadDpiAwarenessContext(intptr_t context)
{
    intptr_t previous = dpi_context;
    dpi_context = context;
    return previous;
}
