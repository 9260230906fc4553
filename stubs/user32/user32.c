/* Stand-in for the three user32.dll functions that Program's WindowAttention calls, on X11 for
   Mono, which loads it as libuser32.so beside Program.exe. Mono names a form by its client
   window, the child of the top-level window that the window manager focuses and flags; the
   window manager marks top-levels with WM_STATE. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <stdint.h>

typedef struct {
    uint32_t size;
    Window window;
    uint32_t flags;
    uint32_t count;
    uint32_t timeout;
} FlashInfo;

static Display *display(void) {
    static Display *opened;
    if (!opened) {
        opened = XOpenDisplay(NULL);
    }
    return opened;
}

static Window parent_of(Display *d, Window w, Window *first_child) {
    Window root, parent = None, *children = NULL;
    unsigned int count = 0;
    if (!XQueryTree(d, w, &root, &parent, &children, &count)) {
        return None;
    }
    if (first_child) {
        *first_child = count ? children[0] : None;
    }
    if (children) {
        XFree(children);
    }
    return parent == root ? None : parent;
}

/* The top-level that holds w: w itself or its nearest ancestor with WM_STATE. */
static Window top_level(Display *d, Window w) {
    Atom state = XInternAtom(d, "WM_STATE", False);
    for (Window at = w; at != None; at = parent_of(d, at, NULL)) {
        Atom type = None;
        int format;
        unsigned long items, left;
        unsigned char *data = NULL;
        if (XGetWindowProperty(d, at, state, 0, 0, False, AnyPropertyType, &type, &format, &items, &left, &data) == Success &&
            data) {
            XFree(data);
        }
        if (type != None) {
            return at;
        }
    }
    return w;
}

/* The window as Mono names it: the client window inside the top-level. */
static Window client_of(Display *d, Window top) {
    Window child = None;
    parent_of(d, top, &child);
    return child != None ? child : top;
}

Window GetForegroundWindow(void) {
    Display *d = display();
    Window focus;
    int revert;
    if (!d || !XGetInputFocus(d, &focus, &revert) || focus == None || focus == PointerRoot) {
        return None;
    }
    return client_of(d, top_level(d, focus));
}

Window GetWindow(Window window, uint32_t command) {
    Display *d = display();
    Window owner = None;
    if (!d || command != 4 || window == None || !XGetTransientForHint(d, top_level(d, window), &owner) || owner == None) {
        return None;
    }
    return client_of(d, owner);
}

int FlashWindowEx(FlashInfo *info) {
    Display *d = display();
    if (!d || !info || info->window == None) {
        return 0;
    }
    Window top = top_level(d, info->window);
    XWMHints *hints = XGetWMHints(d, top);
    XWMHints empty = { 0 };
    XWMHints *use = hints ? hints : &empty;
    int was = (use->flags & XUrgencyHint) != 0;
    use->flags = info->flags ? (use->flags | XUrgencyHint) : (use->flags & ~XUrgencyHint);
    XSetWMHints(d, top, use);
    XFlush(d);
    if (hints) {
        XFree(hints);
    }
    return was;
}
