/*
 * Stand-in for the Windows DLL user32.dll on Linux (NorleLin under Mono on X11).
 * It does the real work on the X display:
 *   AddClipboardFormatListener / RemoveClipboardFormatListener: a thread with its own X
 *     connection watches the owner of the CLIPBOARD selection (XFixes) and posts
 *     WM_CLIPBOARDUPDATE to the window on each change;
 *   RegisterHotKey / UnregisterHotKey: the key is grabbed on the root window and each press
 *     posts WM_HOTKEY (wParam = id);
 *   SendInput: keyboard entries are replayed with XTest.
 * A message reaches Mono's Windows Forms as a ClientMessage of type _SWF_PostMessageAtom sent to
 * the window (the HWND that Mono hands out is the X window id): data.l[0..3] are hwnd, message,
 * wParam and lParam.
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/keysym.h>
#include <X11/extensions/Xfixes.h>
#include <X11/extensions/XTest.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>

#define WM_HOTKEY 0x0312
#define WM_CLIPBOARDUPDATE 0x031D

/* One watcher a listener or a hotkey, each with its own X connection and thread. */
typedef struct osservatore {
    Window hwnd;
    int id;            /* hotkey id; -1 for a clipboard listener */
    KeyCode tasto;
    unsigned int modificatori;
    volatile int fermo;
    Display *dpy;
    pthread_t filo;
    struct osservatore *prossimo;
} osservatore;

static osservatore *glo_elenco = NULL;
static pthread_mutex_t glo_blocco = PTHREAD_MUTEX_INITIALIZER;

static void invia_messaggio(Display *dpy, Window hwnd, long messaggio, long wparam, long lparam)
{
    XEvent ev = {0};
    ev.xclient.type = ClientMessage;
    ev.xclient.display = dpy;
    ev.xclient.window = hwnd;
    ev.xclient.message_type = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = (long)hwnd;
    ev.xclient.data.l[1] = messaggio;
    ev.xclient.data.l[2] = wparam;
    ev.xclient.data.l[3] = lparam;
    XSendEvent(dpy, hwnd, False, NoEventMask, &ev);
    XFlush(dpy);
}

static void *ciclo(void *arg)
{
    osservatore *o = arg;
    int base_eventi = 0, base_errori = 0;
    Window radice = DefaultRootWindow(o->dpy);
    if (o->id < 0)
        XFixesQueryExtension(o->dpy, &base_eventi, &base_errori);
    struct pollfd pf = { ConnectionNumber(o->dpy), POLLIN, 0 };
    while (!o->fermo) {
        if (XPending(o->dpy) == 0) {
            poll(&pf, 1, 100);
            continue;
        }
        XEvent ev;
        XNextEvent(o->dpy, &ev);
        if (o->id < 0 && ev.type == base_eventi + XFixesSelectionNotify)
            invia_messaggio(o->dpy, o->hwnd, WM_CLIPBOARDUPDATE, 0, 0);
        else if (o->id >= 0 && ev.type == KeyPress && ev.xkey.keycode == o->tasto)
            invia_messaggio(o->dpy, o->hwnd, WM_HOTKEY, o->id, 0);
    }
    if (o->id >= 0)
        XUngrabKey(o->dpy, o->tasto, o->modificatori, radice);
    XCloseDisplay(o->dpy);
    free(o);
    return NULL;
}

static int avvia(Window hwnd, int id, unsigned int modificatori, KeySym simbolo)
{
    osservatore *o = calloc(1, sizeof *o);
    if (o == NULL)
        return 0;
    o->dpy = XOpenDisplay(NULL);
    if (o->dpy == NULL) {
        free(o);
        return 0;
    }
    o->hwnd = hwnd;
    o->id = id;
    o->modificatori = modificatori;
    /* Subscribed or grabbed before returning, so nothing that follows the call is missed. */
    if (id >= 0) {
        o->tasto = XKeysymToKeycode(o->dpy, simbolo);
        XGrabKey(o->dpy, o->tasto, modificatori, DefaultRootWindow(o->dpy), False,
                 GrabModeAsync, GrabModeAsync);
    } else {
        XFixesSelectSelectionInput(o->dpy, DefaultRootWindow(o->dpy),
                                   XInternAtom(o->dpy, "CLIPBOARD", False),
                                   XFixesSetSelectionOwnerNotifyMask);
    }
    XSync(o->dpy, False);
    pthread_mutex_lock(&glo_blocco);
    o->prossimo = glo_elenco;
    glo_elenco = o;
    pthread_mutex_unlock(&glo_blocco);
    return pthread_create(&o->filo, NULL, ciclo, o) == 0;
}

/* Returns once the thread has ungrabbed and closed its connection (the thread frees it). */
static int ferma(Window hwnd, int id)
{
    osservatore *trovato = NULL;
    pthread_mutex_lock(&glo_blocco);
    for (osservatore **p = &glo_elenco; *p != NULL; p = &(*p)->prossimo) {
        if ((*p)->hwnd == hwnd && (*p)->id == id) {
            trovato = *p;
            *p = trovato->prossimo;
            break;
        }
    }
    pthread_mutex_unlock(&glo_blocco);
    if (trovato == NULL)
        return 0;
    pthread_t filo = trovato->filo;
    trovato->fermo = 1;
    pthread_join(filo, NULL);
    return 1;
}

static KeySym simbolo_di(unsigned int vk)
{
    if (vk >= 'A' && vk <= 'Z')
        return XK_a + (vk - 'A');
    if (vk == 0x11)
        return XK_Control_L;
    return NoSymbol;
}

int AddClipboardFormatListener(Window hwnd)
{
    return avvia(hwnd, -1, 0, NoSymbol);
}

int RemoveClipboardFormatListener(Window hwnd)
{
    return ferma(hwnd, -1);
}

int RegisterHotKey(Window hwnd, int id, unsigned int modifiers, unsigned int vk)
{
    unsigned int mod = 0;
    if (modifiers & 0x1) mod |= Mod1Mask;
    if (modifiers & 0x2) mod |= ControlMask;
    if (modifiers & 0x4) mod |= ShiftMask;
    if (modifiers & 0x8) mod |= Mod4Mask;
    /* MOD_NOREPEAT (0x4000) changes nothing here */
    KeySym s = simbolo_di(vk);
    if (s == NoSymbol)
        return 0;
    return avvia(hwnd, id < 0 ? 0 : id, mod, s);
}

int UnregisterHotKey(Window hwnd, int id)
{
    return ferma(hwnd, id);
}

/* Laid out as Tastiera's INPUT: a 4-byte type, then the union aligned to 8 bytes. */
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t dwExtraInfo; } KEYBDINPUT;
typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t dwExtraInfo; } MOUSEINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

unsigned int SendInput(unsigned int count, const INPUT *inputs, int size)
{
    Display *dpy = XOpenDisplay(NULL);
    if (dpy == NULL)
        return 0;
    unsigned int fatti = 0;
    for (unsigned int i = 0; i < count; i++) {
        const INPUT *in = (const INPUT *)((const char *)inputs + (size_t)i * size);
        if (in->type != 1)
            continue;
        KeySym s = simbolo_di(in->u.ki.wVk);
        if (s == NoSymbol)
            continue;
        XTestFakeKeyEvent(dpy, XKeysymToKeycode(dpy, s), (in->u.ki.dwFlags & 0x2) ? False : True, CurrentTime);
        fatti++;
    }
    XSync(dpy, False);
    XCloseDisplay(dpy);
    return fatti;
}
