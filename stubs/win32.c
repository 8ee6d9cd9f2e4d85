/* Windows stand-in (not Windows): the few user32, dwmapi, kernel32 and gdi32 functions that
 * MhxyToolbox calls, so that its window code runs under Mono on Linux. Built as libuser32.so,
 * libdwmapi.so, libkernel32.so and libgdi32.so beside the test assembly. It keeps a small desktop
 * in the text file named by the environment variable WIN32_STANDIN, reads it on each call and
 * writes it back after each change.
 *
 * The file, one item a line (other lines are ignored):
 *   cursor X Y
 *   foreground HWND
 *   window HWND PID X Y W H BL BT BR BB FLAGS OWNER EXSTYLE TITLE
 * Windows stand in z-order, top first. X Y W H is the window rect (GetWindowRect); BL BT BR BB is
 * its invisible border, so the visible frame (DWMWA_EXTENDED_FRAME_BOUNDS) is the rect less it.
 * FLAGS holds letters: v visible, m minimized, c cloaked, d moving it is denied; - for none.
 * TITLE is the rest of the line, in UTF-8.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { int x, y; } PT;
typedef struct { int l, t, r, b; } RC;
typedef struct { int64_t h, owner; int pid, x, y, w, ht, bl, bt, br, bb, ex; char flags[8], title[256]; } WND;

#define MAXW 64
static WND wins[MAXW];
static int nwin;
static PT cursor;
static int64_t fg;

static const char *path(void) { const char *p = getenv("WIN32_STANDIN"); return p ? p : "win32-standin.txt"; }

static void load(void)
{
    char line[512];
    long long h, o;
    FILE *f = fopen(path(), "r");
    nwin = 0; cursor.x = cursor.y = 0; fg = 0;
    if (!f) return;
    while (fgets(line, sizeof line, f))
    {
        int n = 0;
        WND *w = &wins[nwin];
        line[strcspn(line, "\r\n")] = 0;
        if (sscanf(line, "cursor %d %d", &cursor.x, &cursor.y) == 2) continue;
        if (sscanf(line, "foreground %lld", &h) == 1) { fg = h; continue; }
        if (nwin < MAXW && sscanf(line, "window %lld %d %d %d %d %d %d %d %d %d %7s %lld %d %n", &h, &w->pid, &w->x, &w->y,
                &w->w, &w->ht, &w->bl, &w->bt, &w->br, &w->bb, w->flags, &o, &w->ex, &n) == 13 && n > 0)
        {
            w->h = h; w->owner = o;
            snprintf(w->title, sizeof w->title, "%s", line + n);
            nwin++;
        }
    }
    fclose(f);
}

static void save(void)
{
    FILE *f = fopen(path(), "w");
    if (!f) return;
    fprintf(f, "cursor %d %d\nforeground %lld\n", cursor.x, cursor.y, (long long)fg);
    for (int i = 0; i < nwin; i++)
    {
        WND *w = &wins[i];
        fprintf(f, "window %lld %d %d %d %d %d %d %d %d %d %s %lld %d %s\n", (long long)w->h, w->pid, w->x, w->y, w->w, w->ht,
            w->bl, w->bt, w->br, w->bb, w->flags, (long long)w->owner, w->ex, w->title);
    }
    fclose(f);
}

static WND *find(intptr_t h)
{
    load();
    for (int i = 0; i < nwin; i++) if (wins[i].h == h) return &wins[i];
    return NULL;
}

static int has(WND *w, char c) { return strchr(w->flags, c) != NULL; }

static void flag(WND *w, char c, int on)
{
    char s[8] = "", *p = s;
    for (const char *q = "vmcd"; *q; q++) if (*q == c ? on : has(w, *q)) *p++ = *q;
    if (p == s) *p++ = '-';
    *p = 0;
    strcpy(w->flags, s);
}

/* Moves a window to the top of its band: topmost windows above all others. */
static void raise_(WND *w)
{
    WND t = *w;
    int i = (int)(w - wins), top = 0;
    memmove(&wins[1], &wins[0], i * sizeof(WND));
    wins[0] = t;
    if (!(t.ex & 0x8)) while (top + 1 < nwin && (wins[top + 1].ex & 0x8)) top++;
    memmove(&wins[0], &wins[1], top * sizeof(WND));
    wins[top] = t;
}

/* UTF-8 to UTF-16; returns the length, writes at most max-1 units and a 0 when out is given. */
static int utf16(const char *s, uint16_t *out, int max)
{
    int n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p)
    {
        unsigned c = *p++, extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        uint16_t u[2];
        int k = 0;
        c &= extra ? 0x3F >> extra : 0x7F;
        while (extra-- && *p) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; u[k++] = 0xD800 | (c >> 10); u[k++] = 0xDC00 | (c & 0x3FF); }
        else u[k++] = (uint16_t)c;
        if (out && n + k >= max) break;
        for (int i = 0; i < k; i++, n++) if (out) out[n] = u[i];
    }
    if (out && max > 0) out[n] = 0;
    return n;
}

/* ---- user32 ---- */
typedef int (*ENUMPROC)(intptr_t, intptr_t);

int EnumWindows(ENUMPROC cb, intptr_t l)
{
    int64_t hs[MAXW];
    int n;
    load();
    n = nwin;
    for (int i = 0; i < n; i++) hs[i] = wins[i].h;
    for (int i = 0; i < n; i++) if (!cb((intptr_t)hs[i], l)) break;
    return 1;
}

int GetWindowTextLength(intptr_t h) { WND *w = find(h); return w ? utf16(w->title, NULL, 0) : 0; }
int GetWindowText(intptr_t h, uint16_t *buf, int max) { WND *w = find(h); if (!w) { if (max > 0) buf[0] = 0; return 0; } return utf16(w->title, buf, max); }
int IsWindow(intptr_t h) { return find(h) != NULL; }
int IsWindowVisible(intptr_t h) { WND *w = find(h); return w && has(w, 'v'); }
int IsIconic(intptr_t h) { WND *w = find(h); return w && has(w, 'm'); }

/* The thread id of a window is taken as its process id. */
uint32_t GetWindowThreadProcessId(intptr_t h, uint32_t *pid)
{
    WND *w = find(h);
    *pid = w ? (uint32_t)w->pid : 0;
    return *pid;
}

int GetWindowRect(intptr_t h, RC *r)
{
    WND *w = find(h);
    if (!w) return 0;
    r->l = w->x; r->t = w->y; r->r = w->x + w->w; r->b = w->y + w->ht;
    return 1;
}

int SetWindowPos(intptr_t h, intptr_t after, int x, int y, int cx, int cy, unsigned flags)
{
    WND *w = find(h);
    if (!w) { errno = 1400; return 0; }
    if (has(w, 'd')) { errno = 5; return 0; }
    if (!(flags & 0x2)) { w->x = x; w->y = y; }
    if (!(flags & 0x1)) { w->w = cx; w->ht = cy; }
    if (!(flags & 0x4))
    {
        if (after == -1) w->ex |= 0x8;
        if (after == -2) w->ex &= ~0x8;
        if (after == 0 || after == -1) raise_(w);
    }
    if (!(flags & 0x10)) fg = h;
    save();
    return 1;
}

int ShowWindow(intptr_t h, int cmd)
{
    WND *w = find(h);
    int was;
    if (!w) return 0;
    was = has(w, 'v');
    if (cmd == 7) { flag(w, 'm', 1); if (fg == h) fg = 0; }
    if (cmd == 4 || cmd == 9) { flag(w, 'm', 0); flag(w, 'v', 1); }
    if (cmd == 9) { fg = h; raise_(w); }
    save();
    return was;
}

int SetForegroundWindow(intptr_t h) { WND *w = find(h); if (!w) return 0; fg = h; raise_(w); save(); return 1; }
intptr_t GetForegroundWindow(void) { load(); return (intptr_t)fg; }
int BringWindowToTop(intptr_t h) { WND *w = find(h); if (!w) return 0; raise_(w); save(); return 1; }
int AttachThreadInput(uint32_t a, uint32_t b, int attach) { return a != b; }
int GetWindowLong(intptr_t h, int index) { WND *w = find(h); return w && index == -20 ? w->ex : 0; }

int SetWindowLong(intptr_t h, int index, int value)
{
    WND *w = find(h);
    int old;
    if (!w || index != -20) return 0;
    old = w->ex; w->ex = value;
    save();
    return old;
}

intptr_t GetWindow(intptr_t h, unsigned cmd) { WND *w = find(h); return w && cmd == 4 ? (intptr_t)w->owner : 0; }
/* Every window here is top-level, so its root is itself. */
intptr_t GetAncestor(intptr_t h, unsigned flags) { return find(h) ? h : 0; }

/* The top visible window under the point; click-through (WS_EX_TRANSPARENT) windows are passed over. */
intptr_t WindowFromPoint(PT p)
{
    load();
    for (int i = 0; i < nwin; i++)
    {
        WND *w = &wins[i];
        if (has(w, 'v') && !has(w, 'm') && !has(w, 'c') && !(w->ex & 0x20) && p.x >= w->x && p.x < w->x + w->w && p.y >= w->y && p.y < w->y + w->ht)
            return (intptr_t)w->h;
    }
    return 0;
}

int GetCursorPos(PT *p) { load(); *p = cursor; return 1; }

/* Drawing is not stood in for: a layered window's picture goes nowhere, and device contexts are
 * plain non-zero numbers. */
intptr_t GetDC(intptr_t h) { return 1; }
int ReleaseDC(intptr_t h, intptr_t dc) { return 1; }
int UpdateLayeredWindow(intptr_t h, intptr_t dst, PT *at, void *size, intptr_t src, PT *from, int key, void *blend, int flags) { return 1; }

/* ---- gdi32 ---- */
intptr_t CreateCompatibleDC(intptr_t dc) { return 2; }
int DeleteDC(intptr_t dc) { return 1; }
intptr_t SelectObject(intptr_t dc, intptr_t obj) { return 3; }
int DeleteObject(intptr_t obj) { return 1; }

/* ---- kernel32 ---- */
uint32_t GetCurrentThreadId(void) { return (uint32_t)getpid(); }

/* ---- dwmapi ---- */
int DwmGetWindowAttribute(intptr_t h, int attr, void *value, int size)
{
    WND *w = find(h);
    if (!w) return (int)0x80070006;
    if (attr == 9 && size >= (int)sizeof(RC))
    {
        RC *r = (RC *)value;
        r->l = w->x + w->bl; r->t = w->y + w->bt; r->r = w->x + w->w - w->br; r->b = w->y + w->ht - w->bb;
        return 0;
    }
    if (attr == 14 && size >= 4) { *(int *)value = has(w, 'c') ? 1 : 0; return 0; }
    return (int)0x80070057;
}
