/*
 * win32.c - a stand-in for the Windows calls that PhotoEditor makes through P/Invoke, for
 * running it under Mono on Linux/X11. The <dllmap> entries of PhotoEditor.exe.config point
 * user32.dll, gdi32.dll and kernel32.dll here; Windows ignores them and uses its own libraries.
 *
 *   user32   GetKeyState, GetClipboardSequenceNumber      (src/UI.cs, class Native)
 *   user32   GetIconInfo, CreateIconIndirect, DestroyIcon (src/PhotoEditor.cs, pen cursors)
 *   gdi32    DeleteObject                                 (src/PhotoEditor.cs)
 *   kernel32 LoadLibraryW, GetProcAddress                 (src/Ort.cs, onnxruntime)
 *
 * Build: gcc -shared -fPIC -O2 -o libwin32stub.so stubs/win32.c -lX11 -ldl
 */
#include <X11/Xlibint.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <X11/extensions/XResproto.h>
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int WINBOOL;                 /* a Windows BOOL is 4 bytes (Xmd.h has its own BOOL) */

/* ---- One X connection of our own, opened on first use from $DISPLAY ---------------------- */

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static int dpy_tried;
static KeySym *kmap;                 /* keyboard mapping: kper keysyms for each keycode */
static int kmin, kmax, kper;

static void load_keymap(void)
{
    if (kmap) XFree(kmap);
    XDisplayKeycodes(dpy, &kmin, &kmax);
    kmap = XGetKeyboardMapping(dpy, kmin, kmax - kmin + 1, &kper);
}

/* The display, or NULL when there is none. The caller holds lock. MappingNotify reaches every
 * client unasked, so reading the queue here keeps the cached keyboard mapping current. */
static Display *display(void)
{
    if (!dpy && !dpy_tried) {
        dpy_tried = 1;
        if ((dpy = XOpenDisplay(NULL))) load_keymap();
    }
    while (dpy && XPending(dpy)) {
        XEvent ev;
        XNextEvent(dpy, &ev);
        if (ev.type == MappingNotify && ev.xmapping.request == MappingKeyboard) load_keymap();
    }
    return dpy;
}

/* ---- user32: GetKeyState ------------------------------------------------------------------ */

static const struct { int vk; KeySym ks; } vkeys[] = {
    {0x10, XK_Shift_L}, {0x10, XK_Shift_R}, {0xA0, XK_Shift_L}, {0xA1, XK_Shift_R},
    {0x11, XK_Control_L}, {0x11, XK_Control_R}, {0xA2, XK_Control_L}, {0xA3, XK_Control_R},
    {0x12, XK_Alt_L}, {0x12, XK_Alt_R}, {0x12, XK_Meta_L}, {0x12, XK_Meta_R},
    {0x12, XK_ISO_Level3_Shift}, {0xA4, XK_Alt_L}, {0xA4, XK_Meta_L},
    {0xA5, XK_Alt_R}, {0xA5, XK_Meta_R}, {0xA5, XK_ISO_Level3_Shift},
    {0x20, XK_space}, {0x08, XK_BackSpace}, {0x09, XK_Tab}, {0x0D, XK_Return},
    {0x0D, XK_KP_Enter}, {0x1B, XK_Escape}, {0x21, XK_Prior}, {0x22, XK_Next},
    {0x23, XK_End}, {0x24, XK_Home}, {0x25, XK_Left}, {0x26, XK_Up}, {0x27, XK_Right},
    {0x28, XK_Down}, {0x2D, XK_Insert}, {0x2E, XK_Delete}, {0x5B, XK_Super_L}, {0x5C, XK_Super_R},
};

/* Whether keysym ks belongs to the Windows virtual-key code vk. */
static int vk_has(int vk, KeySym ks)
{
    if (vk >= '0' && vk <= '9') return ks == (KeySym)(XK_0 + vk - '0');
    if (vk >= 'A' && vk <= 'Z') return ks == (KeySym)(XK_a + vk - 'A') || ks == (KeySym)(XK_A + vk - 'A');
    if (vk >= 0x60 && vk <= 0x69) return ks == (KeySym)(XK_KP_0 + vk - 0x60);   /* VK_NUMPAD0.. */
    if (vk >= 0x70 && vk <= 0x87) return ks == (KeySym)(XK_F1 + vk - 0x70);     /* VK_F1..F24 */
    for (size_t i = 0; i < sizeof vkeys / sizeof vkeys[0]; i++)
        if (vkeys[i].vk == vk && vkeys[i].ks == ks) return 1;
    return 0;
}

/* The live state of the key from the X server: the high bit (a negative short, 0xFF80 as on
 * Windows) when it is down, 0 when it is up or there is no display. The toggle bit is not kept. */
short GetKeyState(int vk)
{
    char keys[32];
    int down = 0;
    pthread_mutex_lock(&lock);
    if (display() && kmap) {
        XQueryKeymap(dpy, keys);
        /* Every pressed keycode is checked in its first two columns (plain and shifted). */
        for (int kc = kmin; kc <= kmax && !down; kc++)
            if (keys[kc >> 3] & (1 << (kc & 7)))
                for (int c = 0; c < kper && c < 2 && !down; c++)
                    down = vk_has(vk, kmap[(kc - kmin) * kper + c]);
    }
    pthread_mutex_unlock(&lock);
    return down ? (short)0xFF80 : 0;
}

/* ---- user32: GetClipboardSequenceNumber --------------------------------------------------- */

/* The process id of the X client that made window w, asked of the X-Resource extension
 * (QueryClientIds, version 1.2, the request written out as libXRes does); 0 when unknown.
 * The caller holds lock. */
static long window_pid(Window w)
{
    static int op = -1;
    int ev, er;
    long pid = 0;
    xXResQueryClientIdsReq *req;
    xXResQueryClientIdsReply rep;
    if (op < 0 && !XQueryExtension(dpy, XRES_NAME, &op, &ev, &er)) op = 0;
    if (!op || !w) return 0;
    LockDisplay(dpy);
    GetReqExtra(XResQueryClientIds, sz_xXResClientIdSpec, req);
    req->reqType = op;
    req->XResReqType = X_XResQueryClientIds;
    req->numSpecs = 1;
    xXResClientIdSpec *spec = (xXResClientIdSpec *)(req + 1);
    spec->client = w;
    spec->mask = X_XResLocalClientPIDMask;
    if (_XReply(dpy, (xReply *)&rep, 0, xFalse)) {
        long left = rep.length * 4L;            /* bytes of values after the reply */
        for (CARD32 i = 0; i < rep.numIds && left >= sz_xResClientIdValue; i++) {
            xXResClientIdValue v;
            CARD32 x;
            _XRead(dpy, (char *)&v, sz_xResClientIdValue);
            left -= sz_xResClientIdValue;
            if (v.length > (CARD32)left) break;
            if (v.length == 4 && (v.spec.mask & X_XResLocalClientPIDMask)) { _XRead(dpy, (char *)&x, 4); pid = x; }
            else _XEatData(dpy, v.length);
            left -= v.length;
        }
        if (left > 0) _XEatData(dpy, left);
    }
    UnlockDisplay(dpy);
    SyncHandle();
    return pid;
}

/* A counter that goes up each time a call finds that the CLIPBOARD selection went to another
 * program (or to no one) since the call before it. Changes to a window of this process do not
 * count: Mono's X11 connection sends its own XSetSelectionOwner only when its event loop runs,
 * after Copy has already read the number, and counting that change would make every Paste
 * think the clipboard had changed. Without X-Resource every change counts. Starts at 1; 0
 * means there is no display. */
unsigned int GetClipboardSequenceNumber(void)
{
    static Atom clip;
    static Window last;
    static unsigned int seq = 1;
    unsigned int r = 0;
    pthread_mutex_lock(&lock);
    if (display()) {
        if (!clip) {
            clip = XInternAtom(dpy, "CLIPBOARD", False);
            last = XGetSelectionOwner(dpy, clip);
        }
        Window w = XGetSelectionOwner(dpy, clip);
        if (w != last) {
            last = w;
            if (!w || window_pid(w) != getpid()) { if (++seq == 0) seq = 1; }
        }
        r = seq;
    }
    pthread_mutex_unlock(&lock);
    return r;
}

/* ---- user32 icons and gdi32 DeleteObject --------------------------------------------------
 * Under Mono, Bitmap.GetHicon() returns a libgdiplus GpBitmap (a copy of the bitmap), and
 * new Cursor(IntPtr) keeps the handle as an X cursor id that goes to XDefineCursor. So:
 * GetIconInfo copies the GpBitmap's pixels into bitmap objects of this file (the HBITMAPs),
 * CreateIconIndirect makes a real two-colour X cursor of them on our connection and returns
 * its id (X resource ids are server-wide, so Mono's own connection can use it), DeleteObject
 * frees our bitmaps, DestroyIcon frees our cursors or disposes a GetHicon() GpBitmap. */

typedef struct { WINBOOL fIcon; int xHotspot, yHotspot; void *hbmMask, *hbmColor; } ICONINFO;
typedef struct Bmp { struct Bmp *next; int w, h; uint32_t px[]; } Bmp;   /* ARGB, row by row */
typedef struct Cur { struct Cur *next; Cursor id; } Cur;
static Bmp *bmps;                    /* live bitmaps, so that only our own are freed */
static Cur *curs;                    /* live cursors */

static void *gdip(const char *name)
{
    static void *lib;
    if (!lib) lib = dlopen("libgdiplus.so.0", RTLD_LAZY);
    return lib ? dlsym(lib, name) : NULL;
}

static Bmp *bmp_new(int w, int h)
{
    Bmp *b = calloc(1, sizeof(Bmp) + (size_t)w * h * 4);
    if (b) { b->w = w; b->h = h; b->next = bmps; bmps = b; }
    return b;
}

/* Unlinks and returns our bitmap h, or NULL if h is not one. The caller holds lock. */
static Bmp *bmp_find(void *h, int unlink)
{
    for (Bmp **p = &bmps; *p; p = &(*p)->next)
        if (*p == h) { Bmp *b = *p; if (unlink) *p = b->next; return b; }
    return NULL;
}

WINBOOL GetIconInfo(void *hicon, ICONINFO *ii)
{
    int (*width)(void *, unsigned *) = gdip("GdipGetImageWidth");
    int (*height)(void *, unsigned *) = gdip("GdipGetImageHeight");
    int (*pixel)(void *, int, int, uint32_t *) = gdip("GdipBitmapGetPixel");
    unsigned w, h;
    memset(ii, 0, sizeof *ii);
    if (!hicon || !width || !height || !pixel || width(hicon, &w) || height(hicon, &h) || !w || !h)
        return 0;
    pthread_mutex_lock(&lock);
    Bmp *color = bmp_new(w, h), *mask = bmp_new(w, h);
    pthread_mutex_unlock(&lock);
    if (!color || !mask) return 0;
    for (unsigned y = 0; y < h; y++)
        for (unsigned x = 0; x < w; x++) {
            uint32_t *c = &color->px[y * w + x];
            if (pixel(hicon, x, y, c)) *c = 0;
            /* The AND mask of Windows: white where the icon is transparent. */
            mask->px[y * w + x] = (*c >> 24) >= 128 ? 0xFF000000u : 0xFFFFFFFFu;
        }
    ii->fIcon = 1; ii->xHotspot = w / 2; ii->yHotspot = h / 2;
    ii->hbmMask = mask; ii->hbmColor = color;
    return 1;
}

void *CreateIconIndirect(ICONINFO *ii)
{
    Cursor id = 0;
    pthread_mutex_lock(&lock);
    Bmp *c = bmp_find(ii->hbmColor, 0), *m = bmp_find(ii->hbmMask, 0);
    if (c && display()) {
        int w = c->w, h = c->h, stride = (w + 7) / 8, alpha = 0;
        for (int i = 0; i < w * h; i++) alpha |= c->px[i] >> 24;
        char *src = calloc(2, (size_t)stride * h), *msk = src + stride * h;
        for (int y = 0; y < h && src; y++)
            for (int x = 0; x < w; x++) {
                uint32_t p = c->px[y * w + x];
                /* Shown where alpha is at least half; a colour without alpha uses the mask. */
                int shown = alpha ? (p >> 24) >= 128 : !(m && m->w == w && m->h == h && (m->px[y * w + x] & 0xFFFFFF));
                int dark = ((p >> 16 & 255) * 3 + (p >> 8 & 255) * 6 + (p & 255)) < 1280;
                if (shown) msk[y * stride + x / 8] |= 1 << (x & 7);
                if (shown && dark) src[y * stride + x / 8] |= 1 << (x & 7);
            }
        if (src) {
            Window root = DefaultRootWindow(dpy);
            Pixmap ps = XCreateBitmapFromData(dpy, root, src, w, h);
            Pixmap pm = XCreateBitmapFromData(dpy, root, msk, w, h);
            XColor fg = {0}, bg = {0};                      /* dark pixels black, light white */
            bg.red = bg.green = bg.blue = 0xFFFF;
            int hx = ii->fIcon ? w / 2 : ii->xHotspot, hy = ii->fIcon ? h / 2 : ii->yHotspot;
            hx = hx < 0 ? 0 : hx >= w ? w - 1 : hx;
            hy = hy < 0 ? 0 : hy >= h ? h - 1 : hy;
            id = XCreatePixmapCursor(dpy, ps, pm, &fg, &bg, hx, hy);
            XFreePixmap(dpy, ps); XFreePixmap(dpy, pm);
            XSync(dpy, False);        /* the cursor must exist before Mono's connection uses it */
            free(src);
            Cur *k = malloc(sizeof *k);
            if (k) { k->id = id; k->next = curs; curs = k; }
        }
    }
    pthread_mutex_unlock(&lock);
    return (void *)(uintptr_t)id;
}

WINBOOL DestroyIcon(void *h)
{
    pthread_mutex_lock(&lock);
    for (Cur **p = &curs; *p; p = &(*p)->next)
        if ((void *)(uintptr_t)(*p)->id == h) {
            Cur *k = *p; *p = k->next;
            XFreeCursor(dpy, k->id); XFlush(dpy); free(k);
            pthread_mutex_unlock(&lock);
            return 1;
        }
    pthread_mutex_unlock(&lock);
    int (*dispose)(void *) = gdip("GdipDisposeImage");
    return h && dispose && dispose(h) == 0;
}

WINBOOL DeleteObject(void *h)
{
    pthread_mutex_lock(&lock);
    Bmp *b = bmp_find(h, 1);
    pthread_mutex_unlock(&lock);
    free(b);
    return b != NULL;
}

/* ---- kernel32: LoadLibraryW, GetProcAddress ----------------------------------------------- */

/* The path comes as UTF-16 (the DllImport says CharSet.Unicode); dlopen wants UTF-8. */
void *LoadLibraryW(const uint16_t *path)
{
    size_t n = 0;
    while (path && path[n]) n++;
    char *s = malloc(n * 3 + 1), *o = s;
    if (!path || !s) { free(s); errno = EINVAL; return NULL; }
    for (size_t i = 0; i < n; i++) {
        uint32_t c = path[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && path[i + 1] >= 0xDC00 && path[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (path[++i] - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 63); *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
    }
    *o = 0;
    void *h = dlopen(s, RTLD_NOW | RTLD_LOCAL);
    if (!h) errno = ENOENT;          /* SetLastError = true: Mono reads errno after the call */
    free(s);
    return h;
}

/* The name comes as a narrow string (CharSet.Ansi). Ordinals are not supported. */
void *GetProcAddress(void *h, const char *name)
{
    if (!h || (uintptr_t)name < 0x10000) return NULL;
    return dlsym(h, name);
}
