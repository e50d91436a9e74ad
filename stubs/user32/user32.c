/* Stand-in for the four Windows user32 calls the program makes (PeekMessage, GetClientRect,
 * ClientToScreen, PrintWindow) on a machine without Windows, where WinForms runs on Mono over X11.
 * The build compiles it to libuser32.so beside the program; Mono finds it there for "user32.dll".
 *
 * PeekMessage: Mono's own message queue is not reachable from outside it, so this reports the
 * queue empty on one call and busy on the next. Under Mono, Application.Idle comes again and again
 * while the queue is empty, so an idle loop that runs while the queue is empty draws one frame per
 * idle, and input is still handled between frames.
 *
 * GetClientRect / ClientToScreen: on X11 a Mono form's Handle is the X window of its client area;
 * its size and screen position are read from the X server named by DISPLAY. Without a window
 * manager Mono makes that window larger than its frame, so the size is cut to what the window's
 * ancestors show.
 *
 * PrintWindow: returns false, so callers take their own screen-copy path. */
#include <X11/Xlib.h>
#include <pthread.h>

/* One X connection, used by one caller at a time. */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int x, y; } POINT;

static Display *display(void)
{
    static Display *d;
    if (!d)
        d = XOpenDisplay(NULL);
    return d;
}

int PeekMessage(void *msg, void *hwnd, unsigned filter_min, unsigned filter_max, unsigned remove)
{
    static int busy;
    busy = !busy;
    return !busy;
}

static int client_rect(Window hwnd, RECT *rect);

int GetClientRect(Window hwnd, RECT *rect)
{
    pthread_mutex_lock(&lock);
    int ok = client_rect(hwnd, rect);
    pthread_mutex_unlock(&lock);
    return ok;
}

static int client_rect(Window hwnd, RECT *rect)
{
    Display *d = display();
    XWindowAttributes a, pa;
    Window root, parent, *children, win = hwnd;
    unsigned n;
    int x = 0, y = 0;
    if (!d || !XGetWindowAttributes(d, hwnd, &a))
        return 0;
    rect->left = rect->top = 0;
    rect->right = a.width;
    rect->bottom = a.height;
    while (XQueryTree(d, win, &root, &parent, &children, &n)) {
        if (children)
            XFree(children);
        if (parent == root)
            break;
        x += a.x;
        y += a.y;
        if (!XGetWindowAttributes(d, parent, &pa))
            return 0;
        if (rect->right > pa.width - x)
            rect->right = pa.width - x;
        if (rect->bottom > pa.height - y)
            rect->bottom = pa.height - y;
        win = parent;
        a = pa;
    }
    return 1;
}

int ClientToScreen(Window hwnd, POINT *point)
{
    pthread_mutex_lock(&lock);
    Display *d = display();
    Window child;
    int ok = d && XTranslateCoordinates(d, hwnd, DefaultRootWindow(d), point->x, point->y, &point->x, &point->y, &child);
    pthread_mutex_unlock(&lock);
    return ok;
}

int PrintWindow(Window hwnd, void *hdc, unsigned flags)
{
    return 0;
}
