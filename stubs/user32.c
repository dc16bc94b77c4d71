/*
 * Stand-in for Windows' user32.dll under Mono on X11: not Windows' code, only the entry points
 * that src/NativeMethods.cs declares, each doing on the X display the work its caller expects.
 * - The pointer settings are the display's: root window properties SPI_MOUSESPEED (1 int),
 *   SPI_MOUSE (3 ints) and SPI_WHEELSCROLLLINES (1 int), Windows' defaults where none is set.
 * - A hotkey is a key grab on the root window; its press posts WM_HOTKEY to the window.
 * - A change of a setting, by anyone, posts WM_SETTINGCHANGE to every window with a hotkey.
 * - The foreground hook is called with each new focus window, on the thread that set it.
 * Messages reach a WinForms window as Mono's _SWF_PostMessageAtom client message.
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/keysym.h>
#include <mono/metadata/appdomain.h>
#include <mono/metadata/class.h>
#include <mono/metadata/image.h>
#include <mono/metadata/object.h>
#include <mono/metadata/reflection.h>
#include <mono/metadata/threads.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>

typedef void (*WinEventProc)(void *hook, uint32_t ev, void *hwnd, int32_t obj, int32_t child, uint32_t thread, uint32_t time);

/* The stand-in's own connection; every use holds lock. */
static Display *dpy;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Atom post, active, wmpid;

/* The settings: their GET and SET actions, how many ints, Windows' defaults, the property. */
static struct { unsigned get, set; int n; long def[3]; const char *name; Atom atom; } spi[] = {
    { 0x70, 0x71, 1, { 10 }, "SPI_MOUSESPEED" },
    { 0x03, 0x04, 3, { 6, 10, 1 }, "SPI_MOUSE" },
    { 0x68, 0x69, 1, { 3 }, "SPI_WHEELSCROLLLINES" },
};

static struct { Window w; int id; unsigned mods; long lparam; KeyCode key; } keys[32];
static int nkeys;

/* The foreground hook, the control on its thread and the MethodInvoker over fire, and the
   windows still to report. */
static WinEventProc hook;
static MonoDomain *domain;
static uint32_t control, invoker;
static MonoMethod *begin_invoke;
static Window queue[16];
static unsigned head, tail;

static XErrorHandler prev;
static int failed;

static int on_error(Display *d, XErrorEvent *e)
{
    if (d != dpy) return prev ? prev(d, e) : 0;
    failed = 1;
    return 0;
}

/* Sends what was asked so far and tells whether the server took all of it. */
static int synced(void)
{
    failed = 0;
    prev = XSetErrorHandler(on_error);
    XSync(dpy, False);
    XSetErrorHandler(prev);
    return !failed;
}

static void post_message(Window w, long msg, long wparam, long lparam)
{
    XEvent e = { 0 };
    e.xclient.type = ClientMessage; e.xclient.window = w; e.xclient.message_type = post; e.xclient.format = 32;
    e.xclient.data.l[0] = w; e.xclient.data.l[1] = msg; e.xclient.data.l[2] = wparam; e.xclient.data.l[3] = lparam;
    XSendEvent(dpy, w, False, NoEventMask, &e);
}

/* Runs on the program's UI thread, through Control.BeginInvoke: reports the oldest window. */
static void fire(void)
{
    pthread_mutex_lock(&lock);
    Window w = head != tail ? queue[head++ % 16] : None;
    pthread_mutex_unlock(&lock);
    if (w != None && hook) hook((void *)&hook, 3, (void *)w, 0, 0, 0, 0);
}

/* A short-lived thread: attach, hand fire to the UI thread, detach. */
static void *deliver(void *arg)
{
    MonoThread *t = mono_thread_attach(domain);
    pthread_mutex_lock(&lock);
    void *args[] = { mono_gchandle_get_target(invoker) };
    MonoObject *ctl = mono_gchandle_get_target(control), *exc = NULL;
    pthread_mutex_unlock(&lock);
    mono_runtime_invoke(begin_invoke, ctl, args, &exc);
    mono_thread_detach(t);
    return NULL;
}

/* Handles what the display reported: hotkey presses, changed settings, destroyed windows. Errors
   of what it sends (to a window gone meanwhile) stay here: the program's own handler would attach
   this thread to the runtime. */
static void drain(void)
{
    prev = XSetErrorHandler(on_error);
    while (XPending(dpy))
    {
        XEvent e; XNextEvent(dpy, &e);
        unsigned mods = e.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
        for (int i = 0; e.type == KeyPress && i < nkeys; i++)
            if (e.xkey.keycode == keys[i].key && mods == keys[i].mods)
                post_message(keys[i].w, 0x0312, keys[i].id, keys[i].lparam);
        for (int s = 0; e.type == PropertyNotify && s < 3; s++)
            for (int i = 0, j; e.xproperty.atom == spi[s].atom && i < nkeys; i++)
            {
                for (j = 0; j < i && keys[j].w != keys[i].w; j++) ;
                if (j == i) post_message(keys[i].w, 0x1a, spi[s].set, 0);
            }
        // Windows frees the hotkeys of a window that is destroyed.
        for (int i = 0; e.type == DestroyNotify && i < nkeys; )
            if (keys[i].w == e.xdestroywindow.window) { XUngrabKey(dpy, keys[i].key, keys[i].mods, DefaultRootWindow(dpy)); keys[i] = keys[--nkeys]; }
            else i++;
    }
    XSync(dpy, False);
    XSetErrorHandler(prev);
}

static Window foreground(void)
{
    Window w = None; int revert, format; Atom type; unsigned long n, after; unsigned char *data = NULL;
    if (XGetWindowProperty(dpy, DefaultRootWindow(dpy), active, 0, 1, False, XA_WINDOW, &type, &format, &n, &after, &data) == Success && data && n == 1)
        w = *(Window *)data;
    else
        XGetInputFocus(dpy, &w, &revert);
    if (data) XFree(data);
    return w;
}

static void *watch(void *arg)
{
    Window last = None;
    for (;;)
    {
        struct pollfd p = { ConnectionNumber(dpy), POLLIN };
        poll(&p, 1, 100);
        pthread_mutex_lock(&lock);
        drain();
        Window w = hook ? foreground() : None;
        if (w != last && w != None && w != PointerRoot && tail - head < 16)
        {
            pthread_t t;
            last = w; queue[tail++ % 16] = w;
            if (pthread_create(&t, NULL, deliver, NULL) == 0) pthread_detach(t);
        }
        pthread_mutex_unlock(&lock);
    }
    return NULL;
}

/* Opens the connection and starts the watcher the first time; returns holding lock. */
static int begin(void)
{
    pthread_t t;
    pthread_mutex_lock(&lock);
    if (dpy) return 1;
    if (!(dpy = XOpenDisplay(NULL))) return 0;
    for (int s = 0; s < 3; s++) spi[s].atom = XInternAtom(dpy, spi[s].name, False);
    post = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    active = XInternAtom(dpy, "_NET_ACTIVE_WINDOW", False);
    wmpid = XInternAtom(dpy, "_NET_WM_PID", False);
    XSelectInput(dpy, DefaultRootWindow(dpy), PropertyChangeMask);
    XSync(dpy, False);
    pthread_create(&t, NULL, watch, NULL);
    return 1;
}

int SystemParametersInfo(unsigned action, unsigned ui, void *pv, unsigned flags)
{
    int *v = pv, done = 0;
    if (!begin()) { pthread_mutex_unlock(&lock); return 0; }
    for (int s = 0; s < 3; s++)
    {
        long got[3] = { spi[s].def[0], spi[s].def[1], spi[s].def[2] };
        if (action == spi[s].get)
        {
            int format; Atom type; unsigned long n, after; unsigned char *data = NULL;
            if (XGetWindowProperty(dpy, DefaultRootWindow(dpy), spi[s].atom, 0, spi[s].n, False, AnyPropertyType, &type, &format, &n, &after, &data) == Success && format == 32 && n == (unsigned long)spi[s].n)
                for (int i = 0; i < spi[s].n; i++) got[i] = ((long *)data)[i];
            if (data) XFree(data);
            for (int i = 0; i < spi[s].n; i++) v[i] = (int)got[i];
            done = 1;
        }
        else if (action == spi[s].set)
        {
            // Speed comes in the pointer argument, the curve as three ints, wheel lines in ui.
            got[0] = s == 0 ? (int)(intptr_t)pv : s == 2 ? (int)ui : v[0];
            if (s == 1) { got[1] = v[1]; got[2] = v[2]; }
            XChangeProperty(dpy, DefaultRootWindow(dpy), spi[s].atom, XA_INTEGER, 32, PropModeReplace, (unsigned char *)got, spi[s].n);
            done = synced();
        }
    }
    pthread_mutex_unlock(&lock);
    return done;
}

int RegisterHotKey(void *h, int id, unsigned mod, unsigned vk)
{
    int ok = 0;
    if (!begin() || nkeys == 32) { pthread_mutex_unlock(&lock); return 0; }
    unsigned mods = (mod & 1 ? Mod1Mask : 0) | (mod & 2 ? ControlMask : 0) | (mod & 4 ? ShiftMask : 0) | (mod & 8 ? Mod4Mask : 0);
    KeyCode key = XKeysymToKeycode(dpy, vk >= 0x30 && vk <= 0x39 ? XK_0 + (vk - 0x30) : vk);
    XSync(dpy, False); drain();
    for (int i = 0; i < nkeys; i++)
        if (keys[i].key == key && keys[i].mods == mods) { pthread_mutex_unlock(&lock); return 0; }
    XGrabKey(dpy, key, mods, DefaultRootWindow(dpy), False, GrabModeAsync, GrabModeAsync);
    // The server refuses a grab that another client holds, as Windows a hotkey of another program.
    if (synced())
    {
        keys[nkeys].w = (Window)h; keys[nkeys].id = id; keys[nkeys].mods = mods; keys[nkeys].lparam = (mod & 0xf) | vk << 16; keys[nkeys].key = key;
        nkeys++; ok = 1;
        XSelectInput(dpy, (Window)h, StructureNotifyMask);
        XFlush(dpy);
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int UnregisterHotKey(void *h, int id)
{
    int ok = 0;
    if (!begin()) { pthread_mutex_unlock(&lock); return 0; }
    for (int i = 0; i < nkeys; i++)
        if (keys[i].w == (Window)h && keys[i].id == id)
        { XUngrabKey(dpy, keys[i].key, keys[i].mods, DefaultRootWindow(dpy)); keys[i] = keys[--nkeys]; XFlush(dpy); ok = 1; break; }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* The pid in _NET_WM_PID of the window or of its nearest ancestor that has one. */
unsigned GetWindowThreadProcessId(void *h, unsigned *pid)
{
    Window w = (Window)h, root, parent, *kids;
    unsigned n;
    *pid = 0;
    if (!begin()) { pthread_mutex_unlock(&lock); return 0; }
    prev = XSetErrorHandler(on_error);
    while (w && !*pid)
    {
        int format; Atom type; unsigned long count, after; unsigned char *data = NULL;
        if (XGetWindowProperty(dpy, w, wmpid, 0, 1, False, XA_CARDINAL, &type, &format, &count, &after, &data) == Success && data && count == 1)
            *pid = (unsigned)*(long *)data;
        if (data) XFree(data);
        if (!XQueryTree(dpy, w, &root, &parent, &kids, &n)) break;
        if (kids) XFree(kids);
        w = parent;
    }
    XSetErrorHandler(prev);
    pthread_mutex_unlock(&lock);
    // On Linux the first thread of a process has the process' id.
    return *pid;
}

/* EVENT_SYSTEM_FOREGROUND only, one hook at a time: a later hook takes the place of the earlier. */
void *SetWinEventHook(unsigned min, unsigned max, void *mod, WinEventProc proc, unsigned pid, unsigned tid, unsigned flags)
{
    MonoDomain *here = mono_domain_get();
    MonoImage *forms = mono_image_loaded("System.Windows.Forms");
    MonoClass *cls = mono_class_from_name(forms, "System.Windows.Forms", "Control");
    MonoClass *marshal = mono_class_from_name(mono_get_corlib(), "System.Runtime.InteropServices", "Marshal");
    MonoObject *ctl = mono_object_new(here, cls), *exc = NULL;
    void *fp = (void *)fire;
    void *args[] = { &fp, mono_type_get_object(here, mono_class_get_type(mono_class_from_name(forms, "System.Windows.Forms", "MethodInvoker"))) };
    // The control is created here, on the caller's thread, so BeginInvoke runs fire there.
    mono_runtime_object_init(ctl);
    mono_runtime_invoke(mono_class_get_method_from_name(cls, "get_Handle", 0), ctl, NULL, &exc);
    MonoObject *inv = mono_runtime_invoke(mono_class_get_method_from_name(marshal, "GetDelegateForFunctionPointer", 2), NULL, args, &exc);
    if (!begin()) { pthread_mutex_unlock(&lock); return NULL; }
    if (control) { mono_gchandle_free(control); mono_gchandle_free(invoker); }
    domain = here; control = mono_gchandle_new(ctl, 0); invoker = mono_gchandle_new(inv, 0);
    begin_invoke = mono_class_get_method_from_name(cls, "BeginInvoke", 1);
    hook = min <= 3 && max >= 3 ? proc : NULL;
    pthread_mutex_unlock(&lock);
    return &hook;
}

/* Per-monitor DPI and capture protection mean nothing on X. */
int SetProcessDpiAwarenessContext(void *v) { return 1; }
int SetWindowDisplayAffinity(void *h, unsigned a) { return 1; }
