/*
 * Stand-in for the parts of Windows' user32.dll and kernel32.dll that BrideTra calls, for running
 * the program under Mono on Linux (mapped with <dllmap> in the 32-bit runtime's config). Each call
 * does what Windows does as far as it can here; what cannot be known about a Mono window is
 * answered as a failed Windows call (0). Window questions the X server can answer are asked of it.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <unistd.h>

#define ERROR_MOD_NOT_FOUND 126
#define ERROR_BAD_EXE_FORMAT 193

/* kernel32: LoadLibraryExW(name, file, flags). Mono passes the name as UTF-16. */
void *LoadLibraryExW(const uint16_t *name, void *file, uint32_t flags)
{
    char path[4096];
    size_t n = 0;
    (void)file; (void)flags;
    for (; name && name[n] && n < sizeof path - 1; n++)
        path[n] = name[n] < 0x80 ? (char)name[n] : '?';
    path[n] = 0;
    for (char *p = path; *p; p++)
        if (*p == '\\') *p = '/';
    void *h = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    if (h) return h;
    struct stat st;
    const char *why = dlerror();
    int missing = strchr(path, '/') ? stat(path, &st) != 0 : (why && strstr(why, "No such file"));
    errno = missing ? ERROR_MOD_NOT_FOUND : ERROR_BAD_EXE_FORMAT;
    return NULL;
}

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }

/* The icon handles GDI+ hands out under Mono are its own; there is nothing for us to free. */
int DestroyIcon(void *icon) { (void)icon; return 0; }
int SetForegroundWindow(void *hwnd) { (void)hwnd; return 0; }
int AllowSetForegroundWindow(int32_t pid) { (void)pid; return 0; }
int PrintWindow(void *hwnd, void *hdc, uint32_t flags) { (void)hwnd; (void)hdc; (void)flags; return 0; }

uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid)
{
    (void)hwnd;
    if (pid) *pid = 0;
    return 0;
}

void *SendMessageTimeout(void *hwnd, uint32_t msg, void *w, void *l, uint32_t flags, uint32_t timeout, void **result)
{
    (void)hwnd; (void)msg; (void)w; (void)l; (void)flags; (void)timeout;
    if (result) *result = 0;
    return 0;
}

/* XWindowAttributes as libX11 lays it out; only map_state is read. */
typedef struct {
    int x, y, width, height, border_width, depth;
    void *visual;
    unsigned long root;
    int class_, bit_gravity, win_gravity, backing_store;
    unsigned long backing_planes, backing_pixel;
    int save_under;
    unsigned long colormap;
    int map_installed, map_state;
    long all_event_masks, your_event_mask, do_not_propagate_mask;
    int override_redirect;
    void *screen;
} XAttrs;

static int ignore_error(void *display, void *event) { (void)display; (void)event; return 0; }

/* user32: IsWindowVisible. Mono's window handle is the X window; the X server says if it is mapped. */
int IsWindowVisible(void *hwnd)
{
    static void *x11, *display;
    static void *(*open_display)(const char *);
    static int (*get_attrs)(void *, unsigned long, XAttrs *);
    static void *(*set_handler)(void *);
    static int (*sync)(void *, int);
    if (!x11) {
        x11 = dlopen("libX11.so.6", RTLD_NOW | RTLD_LOCAL);
        if (!x11) return 0;
        open_display = (void *(*)(const char *))dlsym(x11, "XOpenDisplay");
        get_attrs = (int (*)(void *, unsigned long, XAttrs *))dlsym(x11, "XGetWindowAttributes");
        set_handler = (void *(*)(void *))dlsym(x11, "XSetErrorHandler");
        sync = (int (*)(void *, int))dlsym(x11, "XSync");
        display = open_display ? open_display(NULL) : NULL;
    }
    if (!display || !get_attrs || !set_handler || !sync) return 0;
    XAttrs a;
    memset(&a, 0, sizeof a);
    /* A handle that is no X window must not end the process: Xlib's default handler would. */
    void *previous = set_handler((void *)ignore_error);
    int ok = get_attrs(display, (unsigned long)(uintptr_t)hwnd, &a);
    sync(display, 0);
    set_handler(previous);
    return ok && a.map_state == 2; /* IsViewable */
}
