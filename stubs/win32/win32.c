/*
 * win32.c - a stand-in for the Windows API that RaldeVia calls, so that the program runs under
 * Mono on Linux (X11, e.g. Xvfb). It is NOT part of the product: the Windows build uses the real
 * user32, gdi32, shell32, dwmapi, kernel32, advapi32 and ole32. Mono maps those library names to
 * this library through the <dllmap os="!windows"> entries in App.config.
 *
 * Only the functions that the program imports are here, under their Windows export names
 * (an Ansi import such as SendMessage resolves to SendMessageA, a CharSet.Unicode one to ...W).
 * Where X11 can do the real work it does:
 *   - GetDC(NULL) is the screen; CreateCompatibleDC / CreateDIBSection / SelectObject keep a small
 *     object table, and BitBlt(memory DC, ..., screen DC, x, y, SRCCOPY[|CAPTUREBLT]) reads the X
 *     screen with XGetImage into the selected 32 bpp DIB (BGRX, top-down when biHeight < 0; the
 *     X byte is 0xFF, see copy_screen);
 *   - SendInput plays mouse and keyboard input through XTest;
 *   - GetCursorInfo reads the pointer position (XQueryPointer) and, with XFixes, maps the X cursor
 *     name to the standard IDC_* id, which also serves as the cursor handle (as LoadCursor(NULL, id)
 *     returns it).
 * Functions with no X11 counterpart answer as Windows does when there is nothing to act on.
 * Every other *.c file in this folder is built into the same library (see Makefile).
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/XF86keysym.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/Xfixes.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WORD;
typedef int32_t LONG;
typedef int32_t HRESULT;
typedef void *HANDLE, *HWND, *HDC, *HGDIOBJ, *HBITMAP, *HCURSOR, *HINSTANCE, *HDROP;
typedef uint16_t WCHAR;
#define TRUE 1
#define FALSE 0
#define S_OK ((HRESULT)0)
/* OleSetClipboard's answer when it cannot open the clipboard: there is no Windows clipboard here
   to put an OLE data object on (the text clipboard goes through Mono's own X11 code). */
#define CLIPBRD_E_CANT_OPEN ((HRESULT)0x800401D0)
/* Win32 error codes, seen by Marshal.GetLastWin32Error where an import says SetLastError. */
#define ERROR_INVALID_PARAMETER 87
#define ERROR_ACCESS_DENIED 5

typedef struct { LONG x, y; } POINT;

typedef struct
{
    DWORD biSize;
    LONG biWidth, biHeight;
    WORD biPlanes, biBitCount;
    DWORD biCompression, biSizeImage;
    LONG biXPelsPerMeter, biYPelsPerMeter;
    DWORD biClrUsed, biClrImportant;
} BITMAPINFOHEADER;

typedef struct { LONG dx, dy; DWORD mouseData, dwFlags, time; uintptr_t dwExtraInfo; } MOUSEINPUT;
typedef struct { WORD wVk, wScan; DWORD dwFlags, time; uintptr_t dwExtraInfo; } KEYBDINPUT;
typedef struct { DWORD uMsg; WORD wParamL, wParamH; } HARDWAREINPUT;
typedef struct { DWORD type; union { MOUSEINPUT mi; KEYBDINPUT ki; HARDWAREINPUT hi; } u; } INPUT;

typedef struct { DWORD cbSize, flags; HCURSOR hCursor; POINT ptScreenPos; } CURSORINFO;

#define SRCCOPY 0x00CC0020u
#define CAPTUREBLT 0x40000000u
#define BI_RGB 0
#define CURSOR_SHOWING 1

/* ------------------------------------------------------------------------------------------- */
/* X display: opened from $DISPLAY on first use, once; every use holds x_lock.                  */

static pthread_mutex_t x_lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static int x_tried, have_xtest, have_xfixes;
static XErrorHandler prev_error_handler;

/* Errors on this library's connection (a capture racing a screen resize) must not end the
   process, as Xlib's default handler would; errors on other connections go to whoever handled
   them before. XGetImage reports its failure as NULL anyway. */
static int on_x_error(Display *d, XErrorEvent *e)
{
    if (d == dpy) return 0;
    return prev_error_handler ? prev_error_handler(d, e) : 0;
}

static Display *x_display(void)
{
    if (!x_tried)
    {
        int a, b, c, d;
        x_tried = 1;
        XInitThreads();
        dpy = XOpenDisplay(NULL);
        if (dpy)
        {
            have_xtest = XTestQueryExtension(dpy, &a, &b, &c, &d);
            have_xfixes = XFixesQueryExtension(dpy, &a, &b);
            prev_error_handler = XSetErrorHandler(on_x_error);
        }
    }
    return dpy;
}

/* ------------------------------------------------------------------------------------------- */
/* GDI objects: memory DCs and DIB sections in a small table; handles are fake values.          */

enum { OBJ_FREE, OBJ_MEMDC, OBJ_DIB };

typedef struct
{
    int kind;
    HGDIOBJ selected;           /* memory DC: the bitmap selected into it */
    int width, height, topdown; /* DIB */
    unsigned char *bits;
    int selectedIn;             /* DIB: how many DCs hold it */
} GdiObj;

#define MAX_OBJ 1024
#define HANDLE_BASE 0x6B0000u
#define SCREEN_DC ((HDC)(uintptr_t)(HANDLE_BASE + 0xFFF0u))
#define STOCK_BITMAP ((HGDIOBJ)(uintptr_t)(HANDLE_BASE + 0xFFF1u)) /* the 1x1 bitmap of a new DC */

static pthread_mutex_t gdi_lock = PTHREAD_MUTEX_INITIALIZER;
static GdiObj objs[MAX_OBJ];

static HGDIOBJ obj_handle(int index) { return (HGDIOBJ)(uintptr_t)(HANDLE_BASE + 1 + index); }

static GdiObj *obj_get(HGDIOBJ h, int kind)
{
    uintptr_t v = (uintptr_t)h;
    if (v <= HANDLE_BASE || v > HANDLE_BASE + MAX_OBJ) return NULL;
    GdiObj *o = &objs[v - HANDLE_BASE - 1];
    return o->kind == kind ? o : NULL;
}

static int obj_new(int kind)
{
    for (int i = 0; i < MAX_OBJ; i++)
        if (objs[i].kind == OBJ_FREE)
        {
            memset(&objs[i], 0, sizeof objs[i]);
            objs[i].kind = kind;
            return i;
        }
    return -1;
}

HDC GetDC(HWND hwnd)
{
    /* Only the whole screen has a DC here; windows of Mono's own X11 toolkit have none. */
    return hwnd == NULL ? SCREEN_DC : NULL;
}

int ReleaseDC(HWND hwnd, HDC hdc)
{
    (void)hwnd;
    return hdc == SCREEN_DC;
}

HDC CreateCompatibleDC(HDC hdc)
{
    (void)hdc;
    pthread_mutex_lock(&gdi_lock);
    int i = obj_new(OBJ_MEMDC);
    if (i >= 0) objs[i].selected = STOCK_BITMAP;
    pthread_mutex_unlock(&gdi_lock);
    return i >= 0 ? obj_handle(i) : NULL;
}

/* Only what the program makes: a 32 bpp BI_RGB DIB in ordinary memory (no file mapping). */
HBITMAP CreateDIBSection(HDC hdc, const BITMAPINFOHEADER *bmi, unsigned usage, void **bits, HANDLE section, DWORD offset)
{
    (void)hdc; (void)usage; (void)offset;
    if (bits) *bits = NULL;
    if (!bmi || bmi->biSize < sizeof(BITMAPINFOHEADER) || bmi->biWidth <= 0 || bmi->biHeight == 0
        || bmi->biPlanes != 1 || bmi->biBitCount != 32 || bmi->biCompression != BI_RGB || section != NULL)
        return NULL;
    int w = bmi->biWidth, h = bmi->biHeight < 0 ? -bmi->biHeight : bmi->biHeight;
    unsigned char *mem = calloc((size_t)w * h, 4);   /* zeroed, like a fresh DIB section */
    if (!mem) return NULL;
    pthread_mutex_lock(&gdi_lock);
    int i = obj_new(OBJ_DIB);
    if (i >= 0)
    {
        objs[i].width = w;
        objs[i].height = h;
        objs[i].topdown = bmi->biHeight < 0;
        objs[i].bits = mem;
    }
    pthread_mutex_unlock(&gdi_lock);
    if (i < 0) { free(mem); return NULL; }
    if (bits) *bits = mem;
    return obj_handle(i);
}

HGDIOBJ SelectObject(HDC hdc, HGDIOBJ obj)
{
    HGDIOBJ old = NULL;
    pthread_mutex_lock(&gdi_lock);
    GdiObj *dc = obj_get(hdc, OBJ_MEMDC);
    GdiObj *dib = obj_get(obj, OBJ_DIB);
    if (dc && (dib || obj == STOCK_BITMAP))
    {
        GdiObj *prev = obj_get(dc->selected, OBJ_DIB);
        if (prev) prev->selectedIn--;
        if (dib) dib->selectedIn++;
        old = dc->selected;
        dc->selected = obj;
    }
    pthread_mutex_unlock(&gdi_lock);
    return old;
}

BOOL DeleteObject(HGDIOBJ obj)
{
    BOOL ok = FALSE;
    pthread_mutex_lock(&gdi_lock);
    GdiObj *dib = obj_get(obj, OBJ_DIB);
    if (dib && dib->selectedIn == 0)   /* still selected into a DC: Windows refuses too */
    {
        free(dib->bits);
        dib->kind = OBJ_FREE;
        ok = TRUE;
    }
    else if (obj == STOCK_BITMAP) ok = TRUE;
    pthread_mutex_unlock(&gdi_lock);
    return ok;
}

BOOL DeleteDC(HDC hdc)
{
    BOOL ok = FALSE;
    pthread_mutex_lock(&gdi_lock);
    GdiObj *dc = obj_get(hdc, OBJ_MEMDC);
    if (dc)
    {
        GdiObj *dib = obj_get(dc->selected, OBJ_DIB);
        if (dib) dib->selectedIn--;
        dc->kind = OBJ_FREE;
        ok = TRUE;
    }
    pthread_mutex_unlock(&gdi_lock);
    return ok;
}

#define OPAQUE 0xFF000000u

static int mask_shift(unsigned long mask) { int s = 0; while (mask && !(mask & 1)) { mask >>= 1; s++; } return s; }
static int mask_bits(unsigned long mask) { int n = 0; while (mask) { n += mask & 1; mask >>= 1; } return n; }
static unsigned channel(unsigned long pixel, unsigned long mask)
{
    int bits = mask_bits(mask);
    if (bits == 0) return 0;
    unsigned v = (unsigned)((pixel & mask) >> mask_shift(mask));
    return bits >= 8 ? v >> (bits - 8) : (v * 255u) / ((1u << bits) - 1u);
}

/* Copies the X screen rectangle (sx, sy, w, h) into the DIB at (dx, dy) as BGRX; the parts of
   the rectangle outside the screen come out black. Windows leaves the X byte to the display driver
   (0 or 0xFF); here it is 0xFF, because libgdiplus keeps that byte as alpha when it saves a
   Format32bppRgb bitmap as PNG, and 0 would make every captured block transparent. */
static BOOL copy_screen(GdiObj *dib, int dx, int dy, int w, int h, int sx, int sy)
{
    Display *d = x_display();
    if (!d) return FALSE;
    Window root = DefaultRootWindow(d), r;
    int gx, gy;
    unsigned sw, sh, border, depth;
    if (!XGetGeometry(d, root, &r, &gx, &gy, &sw, &sh, &border, &depth)) return FALSE;

    int stride = dib->width * 4;
    for (int row = 0; row < h; row++)
    {
        int y = dy + row;
        uint32_t *out = (uint32_t *)(dib->bits + (size_t)(dib->topdown ? y : dib->height - 1 - y) * stride) + dx;
        for (int i = 0; i < w; i++) out[i] = OPAQUE;
    }

    /* The part that lies on the screen. */
    int x0 = sx < 0 ? 0 : sx, y0 = sy < 0 ? 0 : sy;
    int x1 = sx + w > (int)sw ? (int)sw : sx + w, y1 = sy + h > (int)sh ? (int)sh : sy + h;
    if (x1 <= x0 || y1 <= y0) return TRUE;

    XImage *img = XGetImage(d, root, x0, y0, (unsigned)(x1 - x0), (unsigned)(y1 - y0), AllPlanes, ZPixmap);
    if (!img) return FALSE;
    int fast = img->bits_per_pixel == 32 && img->byte_order == LSBFirst && img->red_mask == 0xFF0000
        && img->green_mask == 0xFF00 && img->blue_mask == 0xFF;
    for (int row = 0; row < y1 - y0; row++)
    {
        int y = dy + (y0 - sy) + row;
        uint32_t *out = (uint32_t *)(dib->bits + (size_t)(dib->topdown ? y : dib->height - 1 - y) * stride) + dx + (x0 - sx);
        if (fast)
        {
            const uint32_t *in = (const uint32_t *)(img->data + (size_t)row * img->bytes_per_line);
            for (int i = 0; i < x1 - x0; i++) out[i] = in[i] | OPAQUE;
        }
        else
            for (int i = 0; i < x1 - x0; i++)
            {
                unsigned long p = XGetPixel(img, i, row);
                out[i] = OPAQUE | channel(p, img->red_mask) << 16 | channel(p, img->green_mask) << 8 | channel(p, img->blue_mask);
            }
    }
    XDestroyImage(img);
    return TRUE;
}

/* Only the copy the program makes: screen DC -> memory DC with a DIB, SRCCOPY (CAPTUREBLT adds
   nothing here: X has no layered windows to leave out). */
BOOL BitBlt(HDC dst, int x, int y, int cx, int cy, HDC src, int x1, int y1, DWORD rop)
{
    if ((rop & ~CAPTUREBLT) != SRCCOPY || src != SCREEN_DC || cx < 0 || cy < 0) return FALSE;
    BOOL ok = FALSE;
    pthread_mutex_lock(&gdi_lock);
    GdiObj *dc = obj_get(dst, OBJ_MEMDC);
    GdiObj *dib = dc ? obj_get(dc->selected, OBJ_DIB) : NULL;
    if (dc && (dib || dc->selected == STOCK_BITMAP))
    {
        ok = TRUE;
        if (dib)
        {
            /* Clip to the bitmap, moving the source with the destination. */
            if (x < 0) { x1 -= x; cx += x; x = 0; }
            if (y < 0) { y1 -= y; cy += y; y = 0; }
            if (x + cx > dib->width) cx = dib->width - x;
            if (y + cy > dib->height) cy = dib->height - y;
            if (cx > 0 && cy > 0)
            {
                pthread_mutex_lock(&x_lock);
                ok = copy_screen(dib, x, y, cx, cy, x1, y1);
                pthread_mutex_unlock(&x_lock);
            }
        }
    }
    pthread_mutex_unlock(&gdi_lock);
    return ok;
}

HRESULT DwmIsCompositionEnabled(BOOL *enabled)
{
    /* No desktop compositor: as Windows 7 with the basic theme, CAPTUREBLT is then used. */
    if (enabled) *enabled = FALSE;
    return S_OK;
}

/* ------------------------------------------------------------------------------------------- */
/* kernel32 memory                                                                             */

void RtlMoveMemory(void *dest, const void *src, size_t count) { memmove(dest, src, count); }

/* ------------------------------------------------------------------------------------------- */
/* Input: SendInput through XTest.                                                              */

#define INPUT_MOUSE 0
#define INPUT_KEYBOARD 1
#define MOUSEEVENTF_MOVE 0x0001u
#define MOUSEEVENTF_LEFTDOWN 0x0002u
#define MOUSEEVENTF_LEFTUP 0x0004u
#define MOUSEEVENTF_RIGHTDOWN 0x0008u
#define MOUSEEVENTF_RIGHTUP 0x0010u
#define MOUSEEVENTF_MIDDLEDOWN 0x0020u
#define MOUSEEVENTF_MIDDLEUP 0x0040u
#define MOUSEEVENTF_XDOWN 0x0080u
#define MOUSEEVENTF_XUP 0x0100u
#define MOUSEEVENTF_WHEEL 0x0800u
#define MOUSEEVENTF_HWHEEL 0x1000u
#define MOUSEEVENTF_ABSOLUTE 0x8000u
#define XBUTTON1 1u
#define XBUTTON2 2u
#define WHEEL_DELTA 120
#define KEYEVENTF_EXTENDEDKEY 0x0001u
#define KEYEVENTF_KEYUP 0x0002u
#define KEYEVENTF_UNICODE 0x0004u
#define KEYEVENTF_SCANCODE 0x0008u

/* Wheel deltas below one notch add up until they make one (high-resolution wheels). */
static int wheel_rest, hwheel_rest;

static void wheel(Display *d, int *rest, int delta, unsigned up, unsigned down)
{
    *rest += delta;
    while (*rest >= WHEEL_DELTA) { XTestFakeButtonEvent(d, up, True, CurrentTime); XTestFakeButtonEvent(d, up, False, CurrentTime); *rest -= WHEEL_DELTA; }
    while (*rest <= -WHEEL_DELTA) { XTestFakeButtonEvent(d, down, True, CurrentTime); XTestFakeButtonEvent(d, down, False, CurrentTime); *rest += WHEEL_DELTA; }
}

static void mouse(Display *d, const MOUSEINPUT *mi)
{
    DWORD f = mi->dwFlags;
    if (f & MOUSEEVENTF_MOVE)
    {
        if (f & MOUSEEVENTF_ABSOLUTE)
        {
            /* 0..65535 spans the whole screen, with or without MOUSEEVENTF_VIRTUALDESK: the one X
               screen is both the primary monitor and the virtual desktop. */
            int scr = DefaultScreen(d);
            long w = DisplayWidth(d, scr), h = DisplayHeight(d, scr);
            long nx = mi->dx < 0 ? 0 : mi->dx > 65535 ? 65535 : mi->dx;
            long ny = mi->dy < 0 ? 0 : mi->dy > 65535 ? 65535 : mi->dy;
            XTestFakeMotionEvent(d, scr, (int)((nx * (w - 1) + 32767) / 65535), (int)((ny * (h - 1) + 32767) / 65535), CurrentTime);
        }
        else XTestFakeRelativeMotionEvent(d, mi->dx, mi->dy, CurrentTime);
    }
    if (f & MOUSEEVENTF_LEFTDOWN) XTestFakeButtonEvent(d, 1, True, CurrentTime);
    if (f & MOUSEEVENTF_LEFTUP) XTestFakeButtonEvent(d, 1, False, CurrentTime);
    if (f & MOUSEEVENTF_RIGHTDOWN) XTestFakeButtonEvent(d, 3, True, CurrentTime);
    if (f & MOUSEEVENTF_RIGHTUP) XTestFakeButtonEvent(d, 3, False, CurrentTime);
    if (f & MOUSEEVENTF_MIDDLEDOWN) XTestFakeButtonEvent(d, 2, True, CurrentTime);
    if (f & MOUSEEVENTF_MIDDLEUP) XTestFakeButtonEvent(d, 2, False, CurrentTime);
    if (f & (MOUSEEVENTF_XDOWN | MOUSEEVENTF_XUP))
    {
        Bool down = (f & MOUSEEVENTF_XDOWN) != 0;
        if (mi->mouseData & XBUTTON1) XTestFakeButtonEvent(d, 8, down, CurrentTime);
        if (mi->mouseData & XBUTTON2) XTestFakeButtonEvent(d, 9, down, CurrentTime);
    }
    /* Positive WHEEL turns away from the user (X button 4, up); positive HWHEEL tilts right (7). */
    if (f & MOUSEEVENTF_WHEEL) wheel(d, &wheel_rest, (int)mi->mouseData, 4, 5);
    if (f & MOUSEEVENTF_HWHEEL) wheel(d, &hwheel_rest, (int)mi->mouseData, 7, 6);
}

/* Windows virtual-key code -> X keysym (US layout for the OEM keys); 0 = none. */
static KeySym vk_keysym(unsigned vk, int extended)
{
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    switch (vk)
    {
        case 0x08: return XK_BackSpace;
        case 0x09: return XK_Tab;
        case 0x0C: return XK_KP_Begin;
        case 0x0D: return extended ? XK_KP_Enter : XK_Return;
        case 0x10: return XK_Shift_L;
        case 0x11: return extended ? XK_Control_R : XK_Control_L;
        case 0x12: return extended ? XK_Alt_R : XK_Alt_L;
        case 0x13: return XK_Pause;
        case 0x14: return XK_Caps_Lock;
        case 0x1B: return XK_Escape;
        case 0x20: return XK_space;
        /* Navigation keys map to the grey keys whether or not the extended flag came along. */
        case 0x21: return XK_Prior;
        case 0x22: return XK_Next;
        case 0x23: return XK_End;
        case 0x24: return XK_Home;
        case 0x25: return XK_Left;
        case 0x26: return XK_Up;
        case 0x27: return XK_Right;
        case 0x28: return XK_Down;
        case 0x2C: return XK_Print;
        case 0x2D: return XK_Insert;
        case 0x2E: return XK_Delete;
        case 0x5B: return XK_Super_L;
        case 0x5C: return XK_Super_R;
        case 0x5D: return XK_Menu;
        case 0x6A: return XK_KP_Multiply;
        case 0x6B: return XK_KP_Add;
        case 0x6C: return XK_KP_Separator;
        case 0x6D: return XK_KP_Subtract;
        case 0x6E: return XK_KP_Decimal;
        case 0x6F: return XK_KP_Divide;
        case 0x90: return XK_Num_Lock;
        case 0x91: return XK_Scroll_Lock;
        case 0xA0: return XK_Shift_L;
        case 0xA1: return XK_Shift_R;
        case 0xA2: return XK_Control_L;
        case 0xA3: return XK_Control_R;
        case 0xA4: return XK_Alt_L;
        case 0xA5: return XK_Alt_R;
        case 0xAD: return XF86XK_AudioMute;
        case 0xAE: return XF86XK_AudioLowerVolume;
        case 0xAF: return XF86XK_AudioRaiseVolume;
        case 0xB0: return XF86XK_AudioNext;
        case 0xB1: return XF86XK_AudioPrev;
        case 0xB2: return XF86XK_AudioStop;
        case 0xB3: return XF86XK_AudioPlay;
        case 0xBA: return XK_semicolon;
        case 0xBB: return XK_equal;
        case 0xBC: return XK_comma;
        case 0xBD: return XK_minus;
        case 0xBE: return XK_period;
        case 0xBF: return XK_slash;
        case 0xC0: return XK_grave;
        case 0xDB: return XK_bracketleft;
        case 0xDC: return XK_backslash;
        case 0xDD: return XK_bracketright;
        case 0xDE: return XK_apostrophe;
        case 0xE2: return XK_less;
    }
    return 0;
}

/* Scan code set 1 -> virtual-key code, for KEYEVENTF_SCANCODE (index = scan code). */
static const unsigned char scan_vk[0x59] = {
    0, 0x1B, '1', '2', '3', '4', '5', '6', '7', '8', '9', '0', 0xBD, 0xBB, 0x08, 0x09,
    'Q', 'W', 'E', 'R', 'T', 'Y', 'U', 'I', 'O', 'P', 0xDB, 0xDD, 0x0D, 0xA2, 'A', 'S',
    'D', 'F', 'G', 'H', 'J', 'K', 'L', 0xBA, 0xDE, 0xC0, 0xA0, 0xDC, 'Z', 'X', 'C', 'V',
    'B', 'N', 'M', 0xBC, 0xBE, 0xBF, 0xA1, 0x6A, 0xA4, 0x20, 0x14, 0x70, 0x71, 0x72, 0x73, 0x74,
    0x75, 0x76, 0x77, 0x78, 0x79, 0x90, 0x91, 0x67, 0x68, 0x69, 0x6D, 0x64, 0x65, 0x66, 0x6B, 0x61,
    0x62, 0x63, 0x60, 0x6E, 0, 0, 0xE2, 0x7A, 0x7B,
};

static unsigned scan_to_vk(unsigned scan, int extended)
{
    if (extended)
        switch (scan)
        {
            case 0x1C: return 0x0D;  case 0x1D: return 0xA3;  case 0x35: return 0x6F;
            case 0x37: return 0x2C;  case 0x38: return 0xA5;  case 0x47: return 0x24;
            case 0x48: return 0x26;  case 0x49: return 0x21;  case 0x4B: return 0x25;
            case 0x4D: return 0x27;  case 0x4F: return 0x23;  case 0x50: return 0x28;
            case 0x51: return 0x22;  case 0x52: return 0x2D;  case 0x53: return 0x2E;
            case 0x5B: return 0x5B;  case 0x5C: return 0x5C;  case 0x5D: return 0x5D;
        }
    return scan < sizeof scan_vk ? scan_vk[scan] : 0;
}

static void key(Display *d, const KEYBDINPUT *ki)
{
    DWORD f = ki->dwFlags;
    Bool down = !(f & KEYEVENTF_KEYUP);
    int extended = (f & KEYEVENTF_EXTENDEDKEY) != 0;
    KeySym ks;
    int shift = 0;
    if (f & KEYEVENTF_UNICODE)
    {
        /* A character rather than a key: the key that types it, with Shift when it is on the
           shifted level. */
        unsigned ch = ki->wScan;
        ks = ch < 0x100 ? ch : 0x01000000u | ch;
        KeyCode kc = XKeysymToKeycode(d, ks);
        if (!kc) return;
        shift = XkbKeycodeToKeysym(d, kc, 0, 0) != ks && XkbKeycodeToKeysym(d, kc, 0, 1) == ks;
        KeyCode sk = XKeysymToKeycode(d, XK_Shift_L);
        if (shift && down && sk) XTestFakeKeyEvent(d, sk, True, CurrentTime);
        XTestFakeKeyEvent(d, kc, down, CurrentTime);
        if (shift && down && sk) XTestFakeKeyEvent(d, sk, False, CurrentTime);
        return;
    }
    unsigned vk = (f & KEYEVENTF_SCANCODE) ? scan_to_vk(ki->wScan, extended) : ki->wVk;
    if (vk == 0x10 && ki->wScan == 0x36) vk = 0xA1;   /* generic Shift with the right key's scan code */
    ks = vk_keysym(vk, extended);
    if (!ks) return;
    KeyCode kc = XKeysymToKeycode(d, ks);
    /* A keymap without the right-hand modifier or Super_R still has the left one. */
    if (!kc && ks == XK_Alt_R) kc = XKeysymToKeycode(d, XK_ISO_Level3_Shift);
    if (!kc && (ks == XK_Alt_R || ks == XK_Control_R || ks == XK_Shift_R || ks == XK_Super_R))
        kc = XKeysymToKeycode(d, ks == XK_Alt_R ? XK_Alt_L : ks == XK_Control_R ? XK_Control_L : ks == XK_Shift_R ? XK_Shift_L : XK_Super_L);
    if (kc) XTestFakeKeyEvent(d, kc, down, CurrentTime);
}

unsigned SendInput(unsigned count, const INPUT *inputs, int size)
{
    if (!inputs || size != (int)sizeof(INPUT)) { errno = ERROR_INVALID_PARAMETER; return 0; }
    unsigned done = 0;
    pthread_mutex_lock(&x_lock);
    Display *d = x_display();
    if (d && have_xtest)
    {
        for (; done < count; done++)
            if (inputs[done].type == INPUT_MOUSE) mouse(d, &inputs[done].u.mi);
            else if (inputs[done].type == INPUT_KEYBOARD) key(d, &inputs[done].u.ki);
        XFlush(d);
    }
    else errno = ERROR_ACCESS_DENIED;   /* what Windows says when input is blocked */
    pthread_mutex_unlock(&x_lock);
    return done;
}

/* ------------------------------------------------------------------------------------------- */
/* Cursor                                                                                      */

#define IDC_ARROW 32512
#define IDC_IBEAM 32513
#define IDC_WAIT 32514
#define IDC_CROSS 32515
#define IDC_UPARROW 32516
#define IDC_SIZENWSE 32642
#define IDC_SIZENESW 32643
#define IDC_SIZEWE 32644
#define IDC_SIZENS 32645
#define IDC_SIZEALL 32646
#define IDC_NO 32648
#define IDC_HAND 32649
#define IDC_APPSTARTING 32650
#define IDC_HELP 32651

static const struct { const char *name; int id; } cursor_names[] = {
    { "left_ptr", IDC_ARROW }, { "default", IDC_ARROW }, { "arrow", IDC_ARROW }, { "top_left_arrow", IDC_ARROW },
    { "xterm", IDC_IBEAM }, { "text", IDC_IBEAM }, { "ibeam", IDC_IBEAM },
    { "watch", IDC_WAIT }, { "wait", IDC_WAIT },
    { "left_ptr_watch", IDC_APPSTARTING }, { "progress", IDC_APPSTARTING },
    { "crosshair", IDC_CROSS }, { "cross", IDC_CROSS }, { "tcross", IDC_CROSS },
    { "hand1", IDC_HAND }, { "hand2", IDC_HAND }, { "pointer", IDC_HAND }, { "pointing_hand", IDC_HAND },
    { "sb_h_double_arrow", IDC_SIZEWE }, { "ew-resize", IDC_SIZEWE }, { "col-resize", IDC_SIZEWE },
    { "left_side", IDC_SIZEWE }, { "right_side", IDC_SIZEWE }, { "size_hor", IDC_SIZEWE },
    { "sb_v_double_arrow", IDC_SIZENS }, { "ns-resize", IDC_SIZENS }, { "row-resize", IDC_SIZENS },
    { "top_side", IDC_SIZENS }, { "bottom_side", IDC_SIZENS }, { "size_ver", IDC_SIZENS },
    { "top_left_corner", IDC_SIZENWSE }, { "bottom_right_corner", IDC_SIZENWSE }, { "nwse-resize", IDC_SIZENWSE }, { "size_fdiag", IDC_SIZENWSE },
    { "top_right_corner", IDC_SIZENESW }, { "bottom_left_corner", IDC_SIZENESW }, { "nesw-resize", IDC_SIZENESW }, { "size_bdiag", IDC_SIZENESW },
    { "fleur", IDC_SIZEALL }, { "move", IDC_SIZEALL }, { "all-scroll", IDC_SIZEALL }, { "size_all", IDC_SIZEALL },
    { "not-allowed", IDC_NO }, { "no-drop", IDC_NO }, { "crossed_circle", IDC_NO }, { "forbidden", IDC_NO }, { "circle", IDC_NO },
    { "question_arrow", IDC_HELP }, { "help", IDC_HELP }, { "whats_this", IDC_HELP },
    { "sb_up_arrow", IDC_UPARROW }, { "up-arrow", IDC_UPARROW },
};

/* The standard cursor that the current X cursor's name stands for; an arrow when it has no
   name (a core font cursor, loaded without a cursor theme) or no XFixes. Called with x_lock. */
static int current_cursor_id(Display *d)
{
    int id = IDC_ARROW;
    if (!have_xfixes) return id;
    XFixesCursorImage *img = XFixesGetCursorImage(d);
    if (!img) return id;
    if (img->name)
        for (size_t i = 0; i < sizeof cursor_names / sizeof cursor_names[0]; i++)
            if (strcasecmp(img->name, cursor_names[i].name) == 0) { id = cursor_names[i].id; break; }
    XFree(img);
    return id;
}

BOOL GetCursorInfo(CURSORINFO *info)
{
    if (!info || info->cbSize != sizeof(CURSORINFO)) { errno = ERROR_INVALID_PARAMETER; return FALSE; }
    BOOL ok = FALSE;
    pthread_mutex_lock(&x_lock);
    Display *d = x_display();
    Window root, child;
    int rx, ry, wx, wy;
    unsigned mask;
    if (d && XQueryPointer(d, DefaultRootWindow(d), &root, &child, &rx, &ry, &wx, &wy, &mask))
    {
        info->flags = CURSOR_SHOWING;
        info->hCursor = (HCURSOR)(uintptr_t)current_cursor_id(d);
        info->ptScreenPos.x = rx;
        info->ptScreenPos.y = ry;
        ok = TRUE;
    }
    pthread_mutex_unlock(&x_lock);
    return ok;
}

/* The standard cursors (instance NULL, an IDC_* id): the id itself is the handle, the same value
   GetCursorInfo reports. There are no resources of other modules to load from. */
HCURSOR LoadCursorA(HINSTANCE instance, const char *id)
{
    uintptr_t v = (uintptr_t)id;
    if (instance != NULL || v < IDC_ARROW || v > IDC_HELP) return NULL;
    return (HCURSOR)v;
}

/* ------------------------------------------------------------------------------------------- */
/* No X11 counterpart: Windows' answers when there is nothing to act on.                       */

HWND WindowFromPoint(POINT p) { (void)p; return NULL; }   /* no Windows window at any point */

intptr_t SendMessageA(HWND hwnd, unsigned msg, uintptr_t wParam, intptr_t lParam)
{
    (void)hwnd; (void)msg; (void)wParam; (void)lParam;
    return 0;   /* Mono's controls are not Windows windows; nobody handles the message */
}

BOOL ChangeWindowMessageFilterEx(HWND hwnd, unsigned msg, DWORD action, void *changeInfo)
{
    (void)hwnd; (void)msg; (void)action; (void)changeInfo;
    return TRUE;   /* no message filter to change: everything already gets through */
}

void DragAcceptFiles(HWND hwnd, BOOL accept) { (void)hwnd; (void)accept; }

/* No Explorer drop ever arrives, so no HDROP holds files. */
unsigned DragQueryFileW(HDROP drop, unsigned index, WCHAR *file, unsigned size)
{
    (void)drop; (void)index;
    if (file && size > 0) file[0] = 0;
    return 0;
}

BOOL DragQueryPoint(HDROP drop, POINT *pt)
{
    (void)drop;
    if (pt) pt->x = pt->y = 0;
    return FALSE;
}

void DragFinish(HDROP drop) { (void)drop; }

HWND GetAncestor(HWND hwnd, unsigned flags) { (void)hwnd; (void)flags; return NULL; }

DWORD GetWindowThreadProcessId(HWND hwnd, DWORD *pid)
{
    (void)hwnd;
    if (pid) *pid = 0;
    return 0;
}

HANDLE OpenProcess(DWORD access, BOOL inherit, DWORD pid) { (void)access; (void)inherit; (void)pid; return NULL; }

HANDLE GetCurrentProcess(void) { return (HANDLE)(intptr_t)-1; }

BOOL CloseHandle(HANDLE h) { (void)h; return TRUE; }

BOOL OpenProcessToken(HANDLE process, DWORD access, HANDLE *token)
{
    (void)process; (void)access;
    if (token) *token = NULL;
    return FALSE;   /* no Windows access token, so no integrity label */
}

BOOL GetTokenInformation(HANDLE token, int cls, void *info, DWORD length, DWORD *returned)
{
    (void)token; (void)cls; (void)info; (void)length;
    if (returned) *returned = 0;
    return FALSE;
}

unsigned char *GetSidSubAuthorityCount(void *sid) { (void)sid; return NULL; }

DWORD *GetSidSubAuthority(void *sid, DWORD index) { (void)sid; (void)index; return NULL; }

HRESULT OleSetClipboard(void *dataObject)
{
    (void)dataObject;
    return CLIPBRD_E_CANT_OPEN;
}

BOOL MoveFileExW(const WCHAR *existing, const WCHAR *newName, DWORD flags)
{
    (void)existing; (void)newName; (void)flags;
    return FALSE;   /* no delete-at-reboot list to add to */
}
