/* Stand-in for user32.dll: the window calls of the main window (position, DPI awareness, system
 * menu) and of the select-popup topmost hook (WinEvent hooks), kept in a table of windows. */
#include <stdint.h>
#include <pthread.h>
#include <dlfcn.h>

#define MAX_WINDOWS 64
#define MAX_ITEMS 8
#define MAX_HOOKS 8
#define HWND_TOPMOST ((intptr_t)-1)
#define HWND_NOTOPMOST ((intptr_t)-2)
#define SWP_NOSIZE 0x0001
#define SWP_NOMOVE 0x0002
#define SWP_NOZORDER 0x0004
#define SC_CLOSE 0xF060
#define SC_MOVE 0xF010
#define SC_SIZE 0xF000
#define SC_MINIMIZE 0xF020
#define SC_MAXIMIZE 0xF030
#define SC_RESTORE 0xF120

typedef void (*WINEVENTPROC)(intptr_t hook, uint32_t event, intptr_t hwnd, int32_t id_object,
                             int32_t id_child, uint32_t thread, uint32_t time);

/* One window: its rectangle, topmost flag and system menu (the commands it still holds). */
static struct { intptr_t hwnd; int x, y, cx, cy, topmost; uint32_t menu[MAX_ITEMS]; int items; } windows[MAX_WINDOWS];
static struct { uint32_t min, max; WINEVENTPROC proc; int used; } hooks[MAX_HOOKS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static __thread intptr_t dpi_context = -4; /* per monitor aware v2, the process default */

static int window_slot(intptr_t hwnd)
{
    int free_slot = -1;
    for (int i = 0; i < MAX_WINDOWS; i++)
    {
        if (windows[i].hwnd == hwnd) return i;
        if (windows[i].hwnd == 0 && free_slot < 0) free_slot = i;
    }
    if (free_slot >= 0)
    {
        static const uint32_t defaults[] = { SC_RESTORE, SC_MOVE, SC_SIZE, SC_MINIMIZE, SC_MAXIMIZE, SC_CLOSE };
        windows[free_slot].hwnd = hwnd;
        windows[free_slot].items = 6;
        for (int k = 0; k < 6; k++) windows[free_slot].menu[k] = defaults[k];
    }
    return free_slot;
}

int SetWindowPos(intptr_t hwnd, intptr_t insert_after, int x, int y, int cx, int cy, uint32_t flags)
{
    if (hwnd == 0) return 0;
    pthread_mutex_lock(&lock);
    int i = window_slot(hwnd);
    if (i >= 0)
    {
        if (!(flags & SWP_NOMOVE)) { windows[i].x = x; windows[i].y = y; }
        if (!(flags & SWP_NOSIZE)) { windows[i].cx = cx; windows[i].cy = cy; }
        if (!(flags & SWP_NOZORDER))
        {
            if (insert_after == HWND_TOPMOST) windows[i].topmost = 1;
            else if (insert_after == HWND_NOTOPMOST) windows[i].topmost = 0;
        }
    }
    pthread_mutex_unlock(&lock);
    return i >= 0;
}

intptr_t SetThreadDpiAwarenessContext(intptr_t context)
{
    intptr_t previous = dpi_context;
    dpi_context = context;
    return previous;
}

/* The menu handle is the window's; bRevert restores the default commands and returns 0. */
intptr_t GetSystemMenu(intptr_t hwnd, int revert)
{
    if (hwnd == 0) return 0;
    pthread_mutex_lock(&lock);
    int i = window_slot(hwnd);
    if (i >= 0 && revert) { windows[i].hwnd = 0; window_slot(hwnd); }
    pthread_mutex_unlock(&lock);
    return i < 0 || revert ? 0 : hwnd;
}

int DeleteMenu(intptr_t menu, uint32_t position, uint32_t flags)
{
    int found = 0;
    (void)flags; /* MF_BYCOMMAND only */
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_WINDOWS && !found; i++)
    {
        if (windows[i].hwnd != menu || menu == 0) continue;
        for (int k = 0; k < windows[i].items; k++)
        {
            if (windows[i].menu[k] != position) continue;
            windows[i].menu[k] = windows[i].menu[--windows[i].items];
            found = 1;
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    return found;
}

intptr_t SetWinEventHook(uint32_t event_min, uint32_t event_max, intptr_t module, WINEVENTPROC proc,
                         uint32_t pid, uint32_t tid, uint32_t flags)
{
    (void)module; (void)pid; (void)tid; (void)flags;
    intptr_t handle = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_HOOKS && proc; i++)
    {
        if (hooks[i].used) continue;
        hooks[i].used = 1; hooks[i].min = event_min; hooks[i].max = event_max; hooks[i].proc = proc;
        handle = i + 1;
        break;
    }
    pthread_mutex_unlock(&lock);
    return handle;
}

int UnhookWinEvent(intptr_t hook)
{
    int ok = 0;
    pthread_mutex_lock(&lock);
    if (hook > 0 && hook <= MAX_HOOKS && hooks[hook - 1].used) { hooks[hook - 1].used = 0; ok = 1; }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* Every window here is one of the browser's. */
int GetClassNameW(intptr_t hwnd, uint16_t* buffer, int max)
{
    static const char name[] = "Chrome_WidgetWin_1";
    int n = 0;
    if (hwnd == 0 || buffer == 0 || max <= 0) return 0;
    for (; name[n] && n < max - 1; n++) buffer[n] = (uint16_t)name[n];
    buffer[n] = 0;
    return n;
}

/* The window's rectangle on the screen. The handle is an X11 window id (the program's window
 * here): its place and size come from the X display through libX11, loaded when first needed;
 * X errors (no such window) are answered as a failure instead of ending the process. */
typedef struct { int32_t left, top, right, bottom; } RECT;
static int x_errors;
static int ignore_x_error(void* display, void* event) { (void)display; (void)event; x_errors++; return 0; }

int GetWindowRect(intptr_t hwnd, RECT* rect)
{
    static void* display;
    static int (*get_attributes)(void*, intptr_t, void*);
    static int (*translate)(void*, intptr_t, intptr_t, int, int, int*, int*, intptr_t*);
    static int (*sync)(void*, int);
    if (hwnd == 0 || rect == 0) return 0;
    pthread_mutex_lock(&lock);
    if (display == 0)
    {
        void* x11 = dlopen("libX11.so.6", RTLD_NOW);
        void* (*open_display)(const char*) = x11 ? (void* (*)(const char*))dlsym(x11, "XOpenDisplay") : 0;
        void* (*set_handler)(void*) = x11 ? (void* (*)(void*))dlsym(x11, "XSetErrorHandler") : 0;
        get_attributes = x11 ? (int (*)(void*, intptr_t, void*))dlsym(x11, "XGetWindowAttributes") : 0;
        translate = x11 ? (int (*)(void*, intptr_t, intptr_t, int, int, int*, int*, intptr_t*))dlsym(x11, "XTranslateCoordinates") : 0;
        sync = x11 ? (int (*)(void*, int))dlsym(x11, "XSync") : 0;
        if (open_display && set_handler && get_attributes && translate && sync)
        {
            set_handler((void*)ignore_x_error);
            display = open_display(0);
        }
    }
    /* XWindowAttributes begins x, y, width, height, border_width; then the root window at 32. */
    union { char bytes[256]; struct { int32_t x, y, width, height, border, depth; void* visual; intptr_t root; } a; } attributes;
    int x = 0, y = 0, ok = 0;
    intptr_t child;
    if (display)
    {
        x_errors = 0;
        ok = get_attributes(display, hwnd, &attributes) && translate(display, hwnd, attributes.a.root, 0, 0, &x, &y, &child);
        sync(display, 0);
        ok = ok && x_errors == 0;
    }
    if (ok)
    {
        rect->left = x;
        rect->top = y;
        rect->right = x + attributes.a.width;
        rect->bottom = y + attributes.a.height;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}
