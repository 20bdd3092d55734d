/*
 * win32_x11.c - stands in for the parts of user32, gdi32 and opengl32 (WGL) that the library
 * calls, on X11 with GLX.
 *
 * Mono's dllmap sends user32.dll, gdi32.dll, opengl32.dll and glu32.dll to this library. The gl*
 * and glu* functions are Mesa's own: Mono finds them through this library's links to libGL and
 * libGLU, so none is defined here. Only the members the library calls are here, with the
 * signatures its C# side declares.
 *
 * An HWND is an X window id (what NativeWindow.Handle is under Mono); the stand-in draws into a
 * window of its own that stands for it (see window_of). HDC, HGLRC and HFONT point to the structs
 * below. The stand-in has an X connection of its own, separate from Mono's, and
 * makes every GLX context on it, each sharing the lists of the live ones (see wglShareLists). A
 * pixel format is a number n from 1 for the screen's n-th GLX framebuffer config; since X cannot
 * change a window's visual, a window takes only the configs of its own visual.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <X11/Xlib.h>
#include <GL/glx.h>

#define SW_HIDE 0

#define PFD_TYPE_RGBA 0
#define PFD_DOUBLEBUFFER 0x1
#define PFD_SWAP_COPY 0x400
#define PFD_DOUBLEBUFFER_DONTCARE 0x40000000

#define WGL_DRAW_TO_WINDOW_ARB 0x2001
#define WGL_ACCELERATION_ARB 0x2003
#define WGL_SWAP_METHOD_ARB 0x2007
#define WGL_SUPPORT_OPENGL_ARB 0x2010
#define WGL_DOUBLE_BUFFER_ARB 0x2011
#define WGL_PIXEL_TYPE_ARB 0x2013
#define WGL_COLOR_BITS_ARB 0x2014
#define WGL_ALPHA_BITS_ARB 0x201B
#define WGL_DEPTH_BITS_ARB 0x2022
#define WGL_STENCIL_BITS_ARB 0x2023
#define WGL_FULL_ACCELERATION_ARB 0x2027
#define WGL_SWAP_COPY_ARB 0x2029
#define WGL_TYPE_RGBA_ARB 0x202B
#define WGL_SAMPLE_BUFFERS_ARB 0x2041
#define WGL_SAMPLES_ARB 0x2042

/* As in wingdi.h: 40 bytes. */
typedef struct {
    uint16_t nSize, nVersion;
    uint32_t dwFlags;
    uint8_t iPixelType, cColorBits, cRedBits, cRedShift, cGreenBits, cGreenShift, cBlueBits,
        cBlueShift, cAlphaBits, cAlphaShift, cAccumBits, cAccumRedBits, cAccumGreenBits,
        cAccumBlueBits, cAccumAlphaBits, cDepthBits, cStencilBits, cAuxBuffers, iLayerType,
        bReserved;
    uint32_t dwLayerMask, dwVisibleMask, dwDamageMask;
} PIXELFORMATDESCRIPTOR;

typedef struct {
    int32_t cx, cy;
} SIZE;

/* What a GLX config offers. Color bits are its buffer size, alpha included, as Windows drivers
   count them (32 for 8-bit RGBA). */
struct cfg {
    VisualID visual;
    int window, rgba, dbl, color, alpha, depth, stencil, sbuf, samples, slow, copy;
};

/* What a request asks: -1 for "either" in window, rgba and dbl; minimums in the counts; copy
   is a preference; fail marks a request no config can meet. */
struct want {
    int fail, window, rgba, dbl, color, alpha, depth, stencil, sbuf, samples, copy;
};

struct font {
    XFontStruct *fs;
};

/* One per window (CS_OWNDC): GetDC hands out the same DC, so the format stays set. win is the
   stand-in's own X window that stands for the window hwnd, made in parent (see window_of). */
struct dc {
    struct dc *next;
    Window hwnd, win, parent;
    VisualID visual;
    int format;
    struct font *font;
};

/* bound: current on some thread. next: the list of live contexts. */
struct ctx {
    struct ctx *next;
    GLXContext glx;
    int bound;
};

/* The lock guards the connection's setup, the DC and context lists, the bound flags and error
   traps. */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static XErrorHandler old_handler;
static int trap_error;
static GLXFBConfig *configs;
static struct cfg *cfgs;
static int nconfigs;
static struct dc *dcs;
static struct ctx *ctxs;
static XFontStruct *fixed_font;
static __thread struct ctx *current;

/* Xlib's error handler is process-wide: errors on the stand-in's connection are recorded for
   the trap, errors on any other (Mono's) go to the handler this one replaced. */
static int on_error(Display *d, XErrorEvent *e)
{
    if (d != dpy)
        return old_handler(d, e);
    trap_error = e->error_code;
    return 0;
}

/* trap() and trapped() bracket X calls whose errors matter; the lock is held. trapped() returns
   the error code of the last error in between, 0 for none. */
static void trap(void)
{
    XSync(dpy, False);
    trap_error = 0;
}

static int trapped(void)
{
    XSync(dpy, False);
    return trap_error;
}

static int attr(GLXFBConfig c, int name)
{
    int v = 0;

    glXGetFBConfigAttrib(dpy, c, name, &v);
    return v;
}

static void describe(GLXFBConfig c, struct cfg *d)
{
    d->visual = attr(c, GLX_VISUAL_ID);
    d->window = (attr(c, GLX_DRAWABLE_TYPE) & GLX_WINDOW_BIT) != 0;
    d->rgba = (attr(c, GLX_RENDER_TYPE) & GLX_RGBA_BIT) != 0;
    d->dbl = attr(c, GLX_DOUBLEBUFFER) != 0;
    d->color = attr(c, GLX_BUFFER_SIZE);
    d->alpha = attr(c, GLX_ALPHA_SIZE);
    d->depth = attr(c, GLX_DEPTH_SIZE);
    d->stencil = attr(c, GLX_STENCIL_SIZE);
    d->sbuf = attr(c, GLX_SAMPLE_BUFFERS);
    d->samples = attr(c, GLX_SAMPLES);
    d->slow = attr(c, GLX_CONFIG_CAVEAT) != GLX_NONE;
    d->copy = attr(c, GLX_SWAP_METHOD_OML) == GLX_SWAP_COPY_OML;
}

/* Opens the connection on first use and reads the screen's configs; the lock is held. */
static Display *display(void)
{
    if (dpy)
        return dpy;
    XInitThreads();
    if (!(dpy = XOpenDisplay(NULL)))
        return NULL;
    old_handler = XSetErrorHandler(on_error);
    configs = glXGetFBConfigs(dpy, DefaultScreen(dpy), &nconfigs);
    cfgs = calloc(nconfigs, sizeof *cfgs);
    for (int i = 0; i < nconfigs; i++)
        describe(configs[i], &cfgs[i]);
    return dpy;
}

/* The lock is held and the connection open. */
static int window_attributes(Window win, XWindowAttributes *wa)
{
    int ok;

    trap();
    ok = XGetWindowAttributes(dpy, win, wa);
    return !trapped() && ok;
}

/* The window's DC with the stand-in's own X window, made on first use; NULL for no window. Mono
   keeps a frame around each window and sizes and restacks both by its own bookkeeping, and it
   fails on events of a window that is no Control. So the stand-in draws into a window of its
   own, made in the place of Mono's frame (in the frame's parent, at its position) with the
   window's visual, and sizes, maps and destroys that one; Mono's stay unmapped. Input goes
   through it to the parent. The lock is held. */
static struct dc *window_of(Window hwnd)
{
    Window root, parent, outer, *children = NULL;
    XWindowAttributes wa, fa;
    unsigned int n;
    struct dc *dc;

    for (dc = dcs; dc && dc->hwnd != hwnd; dc = dc->next)
        ;
    if (dc || !display() || !window_attributes(hwnd, &wa))
        return dc;
    XQueryTree(dpy, hwnd, &root, &parent, &children, &n);
    if (children)
        XFree(children);
    outer = hwnd;
    fa.x = fa.y = 0;
    if (parent != root && XQueryTree(dpy, parent, &root, &outer, &children, &n)) {
        if (children)
            XFree(children);
        window_attributes(parent, &fa);
    }
    if (!(dc = calloc(1, sizeof *dc)))
        return NULL;
    dc->hwnd = hwnd;
    dc->parent = outer;
    dc->win = XCreateWindow(dpy, outer, fa.x, fa.y, wa.width, wa.height, 0, wa.depth, InputOutput,
                            wa.visual, 0, NULL);
    dc->visual = XVisualIDFromVisual(wa.visual);
    dc->next = dcs;
    dcs = dc;
    XSync(dpy, False);
    return dc;
}

/* ---- user32 ---- */

void *GetDC(void *hwnd)
{
    struct dc *dc;

    pthread_mutex_lock(&lock);
    dc = window_of((Window)(uintptr_t)hwnd);
    pthread_mutex_unlock(&lock);
    return dc;
}

int IsWindow(void *hwnd)
{
    XWindowAttributes wa;
    struct dc *dc;
    int ok;

    pthread_mutex_lock(&lock);
    ok = (dc = window_of((Window)(uintptr_t)hwnd)) && window_attributes(dc->win, &wa);
    pthread_mutex_unlock(&lock);
    return ok;
}

/* Sizes the window; position and z-order are left alone. A new size repaints, as the redraw
   class styles do on Windows: Mono ignores exposures of the window itself, so the paint is an
   Expose of its parent, the canvas. */
int SetWindowPos(void *hwnd, void *hwndInsertAfter, int x, int y, int cx, int cy,
                 unsigned int flags)
{
    XEvent ev = { .xexpose = { .type = Expose } };
    XWindowAttributes wa;
    struct dc *dc;
    int ok = 0;

    cx = cx < 1 ? 1 : cx;
    cy = cy < 1 ? 1 : cy;
    pthread_mutex_lock(&lock);
    if ((dc = window_of((Window)(uintptr_t)hwnd)) && window_attributes(dc->win, &wa)) {
        trap();
        XResizeWindow(dpy, dc->win, cx, cy);
        if (cx != wa.width || cy != wa.height) {
            ev.xexpose.window = dc->parent;
            ev.xexpose.width = cx;
            ev.xexpose.height = cy;
            XSendEvent(dpy, dc->parent, False, ExposureMask, &ev);
        }
        ok = !trapped();
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* Maps (or for SW_HIDE unmaps) the window; returns whether it was visible before. */
int ShowWindow(void *hwnd, int nCmdShow)
{
    XWindowAttributes wa;
    struct dc *dc;
    int was = 0;

    pthread_mutex_lock(&lock);
    if ((dc = window_of((Window)(uintptr_t)hwnd)) && window_attributes(dc->win, &wa)) {
        was = wa.map_state != IsUnmapped;
        if (nCmdShow == SW_HIDE)
            XUnmapWindow(dpy, dc->win);
        else
            XMapWindow(dpy, dc->win);
        XSync(dpy, False);
    }
    pthread_mutex_unlock(&lock);
    return was;
}

/* Destroys the window and its DC; Mono's own windows go with their parent. */
int DestroyWindow(void *hwnd)
{
    Window win = (Window)(uintptr_t)hwnd;
    struct dc **p, *dc;
    int ok = 0;

    pthread_mutex_lock(&lock);
    for (p = &dcs; *p && (*p)->hwnd != win; p = &(*p)->next)
        ;
    if ((dc = *p)) {
        trap();
        XDestroyWindow(dpy, dc->win);
        ok = !trapped();
        *p = dc->next;
        free(dc);
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* ---- gdi32: pixel formats ---- */

static int meets(const struct cfg *c, const struct want *w)
{
    return (w->window < 0 || c->window == w->window) && (w->rgba < 0 || c->rgba == w->rgba) &&
           (w->dbl < 0 || c->dbl == w->dbl) && c->color >= w->color && c->alpha >= w->alpha &&
           c->depth >= w->depth && c->stencil >= w->stencil && c->sbuf >= w->sbuf &&
           c->samples >= w->samples;
}

/* Lower is better: excess samples first, then a caveat, a missed copy swap, excess bits. */
static long cost(const struct cfg *c, const struct want *w)
{
    return (c->samples - w->samples) * 100000L + c->slow * 10000L +
           (w->copy && !c->copy) * 1000L + (c->color - w->color) + (c->alpha - w->alpha) +
           (c->depth - w->depth) + (c->stencil - w->stencil);
}

struct pick {
    long cost;
    int format;
};

static int by_cost(const void *a, const void *b)
{
    const struct pick *p = a, *q = b;

    if (p->cost != q->cost)
        return p->cost < q->cost ? -1 : 1;
    return p->format - q->format;
}

/* Writes up to max format numbers of the DC's visual that meet w, best first; returns how many
   it wrote. */
static unsigned int choose(const struct dc *dc, const struct want *w, int *formats,
                           unsigned int max)
{
    struct pick *picks = malloc(nconfigs * sizeof *picks);
    unsigned int n = 0, i;

    for (int f = 1; f <= nconfigs && !w->fail; f++)
        if (cfgs[f - 1].visual == dc->visual && meets(&cfgs[f - 1], w))
            picks[n++] = (struct pick){ cost(&cfgs[f - 1], w), f };
    qsort(picks, n, sizeof *picks, by_cost);
    for (i = 0; i < n && i < max; i++)
        formats[i] = picks[i].format;
    free(picks);
    return i;
}

int ChoosePixelFormat(void *hdc, const PIXELFORMATDESCRIPTOR *pfd)
{
    struct want w = { 0 };
    int format = 0;

    if (!hdc || !pfd)
        return 0;
    w.window = 1;
    w.rgba = pfd->iPixelType == PFD_TYPE_RGBA;
    w.dbl = pfd->dwFlags & PFD_DOUBLEBUFFER_DONTCARE ? -1 : (pfd->dwFlags & PFD_DOUBLEBUFFER) != 0;
    w.color = pfd->cColorBits;
    w.alpha = pfd->cAlphaBits;
    w.depth = pfd->cDepthBits;
    w.stencil = pfd->cStencilBits;
    w.copy = (pfd->dwFlags & PFD_SWAP_COPY) != 0;
    choose(hdc, &w, &format, 1);
    return format;
}

/* A format is set once per window, as on Windows; setting the same one again succeeds. */
int SetPixelFormat(void *hdc, int format, const PIXELFORMATDESCRIPTOR *pfd)
{
    struct dc *dc = hdc;

    if (!dc || format < 1 || format > nconfigs || cfgs[format - 1].visual != dc->visual ||
        (dc->format && dc->format != format))
        return 0;
    dc->format = format;
    return 1;
}

int SwapBuffers(void *hdc)
{
    struct dc *dc = hdc;

    if (!dc)
        return 0;
    glXSwapBuffers(dpy, dc->win);
    return 1;
}

/* ---- gdi32: fonts ---- */

/* An X core font of about |height| pixels: the exact size first, then sizes ever further off,
   bold for weight >= 600, italic or oblique if asked; then any weight and slant; then "fixed".
   Width, escapement, the other flags and the face name are not used. */
void *CreateFontW(int height, int width, int escapement, int orientation, int weight,
                  unsigned int italic, unsigned int underline, unsigned int strikeout,
                  unsigned int charset, unsigned int outPrecision, unsigned int clipPrecision,
                  unsigned int quality, unsigned int pitchAndFamily, const uint16_t *faceName)
{
    const char *bold = weight >= 600 ? "bold" : "medium";
    int size = height < 0 ? -height : height ? height : 13;
    XFontStruct *fs = NULL;
    struct font *f = NULL;
    char pattern[80], **names;
    int count;

    pthread_mutex_lock(&lock);
    if (display()) {
        for (int pass = 0; pass < 2 && !fs; pass++)
            for (int d = 0; d < 9 && !fs; d++)
                for (int s = 0; s < 2 && !fs; s++) {
                    int px = size + (d & 1 ? -(d + 1) / 2 : d / 2);
                    const char *slant = pass ? "*" : !italic ? "r" : s ? "o" : "i";

                    if (px < 1 || (s && (pass || !italic)))
                        continue;
                    snprintf(pattern, sizeof pattern, "-*-*-%s-%s-*--%d-*-*-*-*-*-iso8859-1",
                             pass ? "*" : bold, slant, px);
                    if ((names = XListFonts(dpy, pattern, 1, &count))) {
                        fs = XLoadQueryFont(dpy, names[0]);
                        XFreeFontNames(names);
                    }
                }
        if (!fs)
            fs = XLoadQueryFont(dpy, "fixed");
        if (fs && (f = malloc(sizeof *f)))
            f->fs = fs;
    }
    pthread_mutex_unlock(&lock);
    return f;
}

/* Fonts are the only objects there are. */
void *SelectObject(void *hdc, void *obj)
{
    struct dc *dc = hdc;
    void *old;

    if (!dc)
        return NULL;
    old = dc->font;
    dc->font = obj;
    return old;
}

int DeleteObject(void *obj)
{
    struct font *f = obj;

    if (!f)
        return 0;
    XFreeFont(dpy, f->fs);
    free(f);
    return 1;
}

/* The DC's font, or "fixed" when none is selected. */
static XFontStruct *font_of(const struct dc *dc)
{
    if (dc->font)
        return dc->font->fs;
    pthread_mutex_lock(&lock);
    if (!fixed_font)
        fixed_font = XLoadQueryFont(dpy, "fixed");
    pthread_mutex_unlock(&lock);
    return fixed_font;
}

int GetTextExtentPoint32W(void *hdc, const uint16_t *str, int count, SIZE *size)
{
    XFontStruct *fs;
    XChar2b chars[256];
    int width = 0;

    if (!hdc || !size || count < 0 || !(fs = font_of(hdc)))
        return 0;
    for (int i = 0; i < count; i += 256) {
        int n = count - i < 256 ? count - i : 256;

        for (int j = 0; j < n; j++) {
            chars[j].byte1 = str[i + j] >> 8;
            chars[j].byte2 = str[i + j] & 0xff;
        }
        width += XTextWidth16(fs, chars, n);
    }
    size->cx = width;
    size->cy = fs->ascent + fs->descent;
    return 1;
}

/* ---- opengl32 (WGL) ---- */

/* A GLX context for config, sharing share's lists, direct; made by glXCreateContextAttribsARB
   when attribs is given. The lock is held. */
static GLXContext new_glx(GLXFBConfig config, GLXContext share, const int *attribs)
{
    static PFNGLXCREATECONTEXTATTRIBSARBPROC create_attribs;
    GLXContext glx;

    trap();
    if (!attribs) {
        glx = glXCreateNewContext(dpy, config, GLX_RGBA_TYPE, share, True);
    } else {
        if (!create_attribs)
            create_attribs = (PFNGLXCREATECONTEXTATTRIBSARBPROC)glXGetProcAddressARB(
                (const GLubyte *)"glXCreateContextAttribsARB");
        glx = create_attribs(dpy, config, share, True, attribs);
    }
    if (trapped() && glx) {
        glXDestroyContext(dpy, glx);
        glx = NULL;
    }
    return glx;
}

/* A context sharing the lists of the live ones (see wglShareLists). */
static struct ctx *new_ctx(const struct dc *dc, const int *attribs)
{
    struct ctx *c;

    if (!dc || !dc->format || !(c = calloc(1, sizeof *c)))
        return NULL;
    pthread_mutex_lock(&lock);
    c->glx = new_glx(configs[dc->format - 1], ctxs ? ctxs->glx : NULL, attribs);
    if (c->glx) {
        c->next = ctxs;
        ctxs = c;
    }
    pthread_mutex_unlock(&lock);
    if (!c->glx) {
        free(c);
        return NULL;
    }
    return c;
}

void *wglCreateContext(void *hdc)
{
    return new_ctx(hdc, NULL);
}

/* A context may be made current on one thread at a time, as on Windows. */
int wglMakeCurrent(void *hdc, void *hglrc)
{
    struct dc *dc = hdc;
    struct ctx *c = hglrc;
    int ok = 0;

    if (c && !dc)
        return 0;
    pthread_mutex_lock(&lock);
    if (display() && !(c && c->bound && c != current)) {
        trap();
        ok = glXMakeCurrent(dpy, c ? dc->win : None, c ? c->glx : NULL);
        ok = !trapped() && ok;
        if (ok) {
            if (current)
                current->bound = 0;
            if (c)
                c->bound = 1;
            current = c;
        }
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* A context current on another thread is not deleted. */
int wglDeleteContext(void *hglrc)
{
    struct ctx *c = hglrc, **p;
    int ok;

    if (!c)
        return 0;
    if (c == current)
        wglMakeCurrent(NULL, NULL);
    pthread_mutex_lock(&lock);
    if ((ok = !c->bound)) {
        glXDestroyContext(dpy, c->glx);
        for (p = &ctxs; *p != c; p = &(*p)->next)
            ;
        *p = c->next;
    }
    pthread_mutex_unlock(&lock);
    if (ok)
        free(c);
    return ok;
}

void *wglGetCurrentContext(void)
{
    return current;
}

/* GLX shares lists only at creation, so every context is made sharing the lists of those that
   live: two contexts share already, and hglrc2 keeps its state, as on Windows. */
int wglShareLists(void *hglrc1, void *hglrc2)
{
    return hglrc1 && hglrc2;
}

/* The metrics of character c in the font, NULL when it has no such character. */
static XCharStruct *glyph(XFontStruct *fs, unsigned int c)
{
    unsigned int row = c >> 8, col = c & 0xff;
    unsigned int cols = fs->max_char_or_byte2 - fs->min_char_or_byte2 + 1;
    XCharStruct *ch;

    if (row < fs->min_byte1 || row > fs->max_byte1 || col < fs->min_char_or_byte2 ||
        col > fs->max_char_or_byte2)
        return NULL;
    ch = fs->per_char ? &fs->per_char[(row - fs->min_byte1) * cols + col - fs->min_char_or_byte2]
                      : &fs->max_bounds;
    return ch->width || ch->lbearing || ch->rbearing || ch->ascent || ch->descent ? ch : NULL;
}

static int inked(const XCharStruct *ch)
{
    return ch && ch->rbearing > ch->lbearing && ch->ascent + ch->descent > 0;
}

/* Display lists for count characters from first, from the DC's font; needs a current context.
   Mesa's glXUseXFont compiles glBitmap(..., NULL) for a character without ink, which Mesa's
   display lists refuse (GL_OUT_OF_MEMORY and an empty list: a space would not advance), so those
   lists are compiled here with a bitmap that is not NULL. */
int wglUseFontBitmapsW(void *hdc, unsigned int first, unsigned int count, unsigned int listBase)
{
    static const GLubyte blank = 0;
    XFontStruct *fs;
    XCharStruct *ch;
    unsigned int i, j;

    if (!hdc || !current || !(fs = font_of(hdc)))
        return 0;
    for (i = 0; i < count; i = j) {
        for (j = i; j < count && inked(glyph(fs, first + j)); j++)
            ;
        if (j > i) {
            glXUseXFont(fs->fid, first + i, j - i, listBase + i);
        } else {
            ch = glyph(fs, first + i);
            glNewList(listBase + i, GL_COMPILE);
            glBitmap(0, 0, 0, 0, ch ? ch->width : 0, 0, &blank);
            glEndList();
            j = i + 1;
        }
    }
    return 1;
}

/* ---- WGL extensions ---- */

const char *wglGetExtensionsStringARB(void *hdc)
{
    return "WGL_ARB_extensions_string WGL_ARB_pixel_format WGL_ARB_multisample "
           "WGL_ARB_create_context";
}

/* Adds one attribute pair to w; 0 for an attribute this file does not know. */
static int want_attrib(struct want *w, int name, int value)
{
    switch (name) {
    case WGL_DRAW_TO_WINDOW_ARB: w->window = value != 0; break;
    case WGL_ACCELERATION_ARB: w->fail |= value != WGL_FULL_ACCELERATION_ARB; break;
    case WGL_SWAP_METHOD_ARB: w->copy = value == WGL_SWAP_COPY_ARB; break;
    case WGL_SUPPORT_OPENGL_ARB: w->fail |= !value; break;
    case WGL_DOUBLE_BUFFER_ARB: w->dbl = value != 0; break;
    case WGL_PIXEL_TYPE_ARB: w->rgba = value == WGL_TYPE_RGBA_ARB; break;
    case WGL_COLOR_BITS_ARB: w->color = value; break;
    case WGL_ALPHA_BITS_ARB: w->alpha = value; break;
    case WGL_DEPTH_BITS_ARB: w->depth = value; break;
    case WGL_STENCIL_BITS_ARB: w->stencil = value; break;
    case WGL_SAMPLE_BUFFERS_ARB: w->sbuf = value; break;
    case WGL_SAMPLES_ARB: w->samples = value; break;
    default: return 0;
    }
    return 1;
}

int wglChoosePixelFormatARB(void *hdc, const int *iAttribs, const float *fAttribs,
                            unsigned int maxFormats, int *formats, unsigned int *numFormats)
{
    struct want w = { .window = -1, .rgba = -1, .dbl = -1 };

    if (!hdc || !formats || !numFormats)
        return 0;
    for (; iAttribs && iAttribs[0]; iAttribs += 2)
        if (!want_attrib(&w, iAttribs[0], iAttribs[1]))
            return 0;
    for (; fAttribs && fAttribs[0]; fAttribs += 2)
        if (!want_attrib(&w, (int)fAttribs[0], (int)fAttribs[1]))
            return 0;
    *numFormats = choose(hdc, &w, formats, maxFormats);
    return 1;
}

/* The WGL_CONTEXT_* attributes used (major and minor version, flags, profile mask) have the
   same names and values in GLX_ARB_create_context, so the list is passed on as it is. The new
   context shares shareContext's lists, as every context does (see wglShareLists). */
void *wglCreateContextAttribsARB(void *hdc, void *shareContext, const int *attribs)
{
    static const int none[] = { 0 };

    return new_ctx(hdc, attribs ? attribs : none);
}

/* The WGL extension functions above, else GLX's lookup (Mesa's answers any name). */
void *wglGetProcAddress(const char *name)
{
    if (!name)
        return NULL;
    if (!strcmp(name, "wglGetExtensionsStringARB"))
        return (void *)wglGetExtensionsStringARB;
    if (!strcmp(name, "wglChoosePixelFormatARB"))
        return (void *)wglChoosePixelFormatARB;
    if (!strcmp(name, "wglCreateContextAttribsARB"))
        return (void *)wglCreateContextAttribsARB;
    return (void *)glXGetProcAddressARB((const GLubyte *)name);
}
