/*
 * win32stub.c - a stand-in for the Windows API (user32, kernel32, gdi32, dwmapi, uxtheme), for
 * running the manager on Linux under Mono. The manager's [DllImport]s reach it through <dllmap>
 * entries in its App.config; the client stand-in calls the same library to make its windows.
 *
 * Windows gives every process one window space. Here that space is a file-backed shared map
 * ($WIN32STUB_DIR, default $TMPDIR/win32stub or /tmp/win32stub, file "state") guarded by a
 * process-shared robust mutex, so the manager, the watchdog, the probes and every client see the
 * same windows, menus, message queues, hooks and remote buffers. Nothing is drawn.
 *
 * Handle ranges (all below 2^32, as Windows handles are):
 *   1 .. 0x1FFFFFFF          handles this library did not make: Mono's X11 window ids (X keeps
 *                            resource ids under 2^29). The first time a process passes one in it
 *                            becomes a visible top-level window of that process.
 *   0x20000000 + 4*pid       process handles from OpenProcess
 *   0x24000000 + 4*n         regions (CreateRectRgn)
 *   0x28000000 + 4*n         hooks
 *   0x30000000 + 4*n         menus
 *   0x40000000 + 4*n         windows
 * VirtualAllocEx addresses are 0x10000000000 + n*0x1000, keyed by the target process.
 *
 * A window whose process has exited no longer exists: it is dropped the next time it is looked
 * up or windows are enumerated. Callbacks (enumeration, hooks) run with the lock released.
 * Win events are delivered to the hooking thread when it next looks at its messages (PeekMessageW),
 * as Windows delivers them only while a thread takes its messages.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD, UINT;
typedef uint16_t WCHAR;
typedef int64_t LONG_PTR, LPARAM, LRESULT;
typedef uint64_t WPARAM, H;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef struct { H hwnd; UINT message; WPARAM wParam; LPARAM lParam; DWORD time; POINT pt; } MSG;
typedef struct { DWORD cbSize; RECT rcBar; H hMenu, hwndMenu; int flags; } MENUBARINFO;
typedef struct { DWORD cbSize, flags; H active, focus, capture, menuOwner, moveSize, caret; RECT rcCaret; } GUITHREADINFO;
typedef BOOL (*WNDENUMPROC)(H, LPARAM);
typedef void (*WINEVENTPROC)(H, DWORD, H, int32_t, int32_t, DWORD, DWORD);

#define FOREIGN_LIMIT 0x20000000ULL
#define PROC_BASE 0x20000000ULL
#define RGN_BASE 0x24000000ULL
#define HOOK_BASE 0x28000000ULL
#define MENU_BASE 0x30000000ULL
#define WIN_BASE 0x40000000ULL
#define BUF_BASE 0x10000000000ULL
#define MODULE_HANDLE 0x400000

#define MAX_WINS 1024
#define MAX_MENUS 256
#define MAX_ITEMS 32
#define MAX_MSGS 1024
#define MAX_HOOKS 64
#define MAX_EVENTS 256
#define MAX_BUFS 64
#define BUF_BYTES 4096 /* one page, as VirtualAllocEx commits whole pages */
#define MAX_THREADS 256
#define MAX_PARTS 16
#define PART_CHARS 128
#define MAX_DEPTH 32

#define WS_POPUP 0x80000000u
#define WS_CHILD 0x40000000u
#define WS_MINIMIZE 0x20000000u
#define WS_VISIBLE 0x10000000u
#define WS_MAXIMIZE 0x01000000u
#define WS_CAPTION 0x00C00000u
#define WS_BORDER 0x00800000u
#define WS_THICKFRAME 0x00040000u
#define WS_CLIPSIBLINGS 0x04000000u
#define CW_USEDEFAULT ((int)0x80000000)

#define MF_CHECKED 0x8u
#define MF_POPUP 0x10u
#define MF_SEPARATOR 0x800u
#define MF_BYPOSITION 0x400u

#define SB_GETTEXTA 0x402
#define SB_SETPARTS 0x404
#define SB_GETPARTS 0x406
#define SB_SETTEXTW 0x40B

#define SWP_NOSIZE 0x1
#define SWP_NOMOVE 0x2
#define SWP_NOZORDER 0x4
#define SWP_NOACTIVATE 0x10
#define SWP_SHOWWINDOW 0x40
#define SWP_HIDEWINDOW 0x80

#define WINEVENT_SKIPOWNTHREAD 1
#define WINEVENT_SKIPOWNPROCESS 2

struct win {
    H h, parent, owner, menu;  /* h == 0: free slot */
    int pid, tid, id, region, topmost;
    DWORD style, exstyle;
    int64_t z;                 /* top-level Z order: larger is nearer the top */
    RECT r;                    /* screen for top-level windows, parent-client for children */
    WCHAR cls[64], text[256];
    int nparts, right[MAX_PARTS];      /* status bar parts */
    char part[MAX_PARTS][PART_CHARS];  /* Latin-1 */
};
struct item { UINT flags, id; H sub; WCHAR text[64]; };
struct menu { H h; int pid, n; struct item items[MAX_ITEMS]; };
struct msg { uint64_t seq; int pid; H hwnd; UINT message; WPARAM wp; LPARAM lp; DWORD time; };
struct hook { H h; int pid, tid; DWORD min, max, fpid, ftid, flags; uint64_t proc; };
struct event { uint64_t seq; int pid, tid; H hook; DWORD event; H hwnd; DWORD thread, time; };
struct buf { uint64_t addr; int pid; unsigned char data[BUF_BYTES]; };
struct thread { int pid, tid, attached; H focus, active; };

struct shared {
    uint64_t magic;
    pthread_mutex_t lock;
    uint64_t win_serial, menu_serial, hook_serial, buf_serial, msg_seq, ev_seq;
    int64_t ztop;
    H foreground;
    POINT cursor;
    int pending; /* events waiting for delivery */
    struct win wins[MAX_WINS];
    struct menu menus[MAX_MENUS];
    struct msg msgs[MAX_MSGS];
    struct hook hooks[MAX_HOOKS];
    struct event events[MAX_EVENTS];
    struct buf bufs[MAX_BUFS];
    struct thread threads[MAX_THREADS];
};
#define MAGIC (0x5732535455425331ULL ^ sizeof(struct shared))

static struct shared *S;
static pthread_once_t once = PTHREAD_ONCE_INIT;
static int hooks_here;              /* this process installed a win event hook */
static __thread int delivering;
static uint32_t region_serial;

/* ------------------------------------------------------------------ basics */

static int tid_now(void) { return (int)syscall(SYS_gettid); }

static DWORD ms_now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (DWORD)(t.tv_sec * 1000 + t.tv_nsec / 1000000);
}

static void map_state(void)
{
    const char *dir = getenv("WIN32STUB_DIR");
    char path[4096];
    if (!dir || !*dir) {
        const char *tmp = getenv("TMPDIR");
        snprintf(path, sizeof path, "%s/win32stub", tmp && *tmp ? tmp : "/tmp");
    } else
        snprintf(path, sizeof path, "%s", dir);
    mkdir(path, 0777);
    strncat(path, "/state", sizeof path - strlen(path) - 1);

    int fd = open(path, O_RDWR | O_CREAT, 0666);
    if (fd < 0) { perror("win32stub: open state"); abort(); }
    flock(fd, LOCK_EX);
    struct stat st;
    fstat(fd, &st);
    if (st.st_size != (off_t)sizeof(struct shared)) {
        /* New file, or one laid out by another build: start afresh. */
        if (ftruncate(fd, 0) || ftruncate(fd, sizeof(struct shared))) { perror("win32stub: size state"); abort(); }
    }
    S = mmap(NULL, sizeof(struct shared), PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
    if (S == MAP_FAILED) { perror("win32stub: map state"); abort(); }
    if (S->magic != MAGIC) {
        memset(S, 0, sizeof *S);
        pthread_mutexattr_t a;
        pthread_mutexattr_init(&a);
        pthread_mutexattr_setpshared(&a, PTHREAD_PROCESS_SHARED);
        pthread_mutexattr_setrobust(&a, PTHREAD_MUTEX_ROBUST);
        pthread_mutex_init(&S->lock, &a);
        S->magic = MAGIC;
    }
    flock(fd, LOCK_UN);
    close(fd);
}

static void lock(void)
{
    /* A process that died holding the lock leaves the state as it was; carry on with it. */
    if (pthread_mutex_lock(&S->lock) == EOWNERDEAD) pthread_mutex_consistent(&S->lock);
}
static void unlock(void) { pthread_mutex_unlock(&S->lock); }

static int alive(int pid)
{
    if (pid == getpid()) return 1;
    if (pid <= 0 || (kill(pid, 0) != 0 && errno != EPERM)) return 0;
    /* An exited child its parent has not reaped yet still answers kill(); it is gone all the same. */
    char path[64], buf[512];
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    int fd = open(path, O_RDONLY);
    if (fd < 0) return 1;
    ssize_t n = read(fd, buf, sizeof buf - 1);
    close(fd);
    if (n <= 0) return 1;
    buf[n] = 0;
    char *p = strrchr(buf, ')');
    return !(p && p[1] && (p[2] == 'Z' || p[2] == 'X'));
}

static size_t wlen(const WCHAR *s) { size_t n = 0; while (s && s[n]) n++; return n; }

/* Copies src into dst of cap units, always NUL-ended; returns the units copied. */
static int wcopy(WCHAR *dst, int cap, const WCHAR *src)
{
    int n = 0;
    if (cap <= 0) return 0;
    while (src && src[n] && n < cap - 1) { dst[n] = src[n]; n++; }
    dst[n] = 0;
    return n;
}

static void wascii(WCHAR *dst, int cap, const char *src)
{
    int n = 0;
    while (src[n] && n < cap - 1) { dst[n] = (unsigned char)src[n]; n++; }
    dst[n] = 0;
}

static int weq(const WCHAR *a, const char *b)
{
    while (*a && *b && *a == (unsigned char)*b) a++, b++;
    return *a == 0 && *b == 0;
}

/* ------------------------------------------------------------------ windows (call with the lock held) */

static struct win *find(H h)
{
    if (!h) return NULL;
    for (int i = 0; i < MAX_WINS; i++)
        if (S->wins[i].h == h) return &S->wins[i];
    return NULL;
}

static void sweep(void);

static struct win *newwin(void)
{
    for (int pass = 0; pass < 2; pass++) {
        for (int i = 0; i < MAX_WINS; i++)
            if (!S->wins[i].h) {
                struct win *w = &S->wins[i];
                memset(w, 0, sizeof *w);
                w->h = WIN_BASE + 4 * ++S->win_serial;
                w->pid = getpid();
                w->tid = tid_now();
                return w;
            }
        sweep();
    }
    return NULL;
}

/* Z order: the window goes to the top of its band, and the windows it owns above it. */
static void raise_win(struct win *w, int depth)
{
    w->z = ++S->ztop;
    if (depth > MAX_DEPTH) return;
    for (;;) {
        struct win *lowest = NULL;
        for (int i = 0; i < MAX_WINS; i++) {
            struct win *o = &S->wins[i];
            if (o->h && !o->parent && o->owner == w->h && o->z < w->z && (!lowest || o->z < lowest->z)) lowest = o;
        }
        if (!lowest) return;
        raise_win(lowest, depth + 1);
    }
}

/* A window that is still there: dropped (with its descendants, by the next sweep) if its process has exited. */
static struct win *live(H h)
{
    struct win *w = find(h);
    if (w && !alive(w->pid)) { memset(w, 0, sizeof *w); return NULL; }
    return w;
}

/* As live(), and a handle this library did not make becomes a top-level window of the caller. */
static struct win *win(H h)
{
    struct win *w = live(h);
    if (w || !h || h >= FOREIGN_LIMIT) return w;
    w = newwin();
    if (!w) return NULL;
    w->h = h;
    wascii(w->cls, 64, "WindowsForms10");
    w->style = WS_VISIBLE;
    raise_win(w, 0);
    return w;
}

static void destroy(struct win *w)
{
    H h = w->h;
    int pid = w->pid;
    memset(w, 0, sizeof *w);
    for (int i = 0; i < MAX_WINS; i++) {
        struct win *x = &S->wins[i];
        if (x->h && (x->parent == h || (x->owner == h && x->pid == pid))) destroy(x);
    }
}

static struct win *root(struct win *w)
{
    for (int d = 0; w && w->parent && d < MAX_DEPTH; d++) {
        struct win *p = live(w->parent);
        if (!p) break;
        w = p;
    }
    return w;
}

static int has_menu_bar(const struct win *w) { return !(w->style & WS_CHILD) && w->menu; }

/* Frame widths: a thick frame is 8, a thin border 1; the caption strip is 30 tall; a menu bar 20. */
static int edge_of(const struct win *w)
{
    return (w->style & WS_THICKFRAME) ? 8 : (w->style & WS_BORDER) ? 1 : 0;
}
static int caption_of(const struct win *w)
{
    return (w->style & WS_CAPTION) == WS_CAPTION ? 30 : edge_of(w);
}

static RECT screen_rect(struct win *w)
{
    RECT r = w->r;
    struct win *c = w;
    for (int d = 0; c->parent && d < MAX_DEPTH; d++) {
        struct win *p = find(c->parent);
        if (!p) break;
        int dx = p->r.left + edge_of(p), dy = p->r.top + caption_of(p) + (has_menu_bar(p) ? 20 : 0);
        r.left += dx, r.right += dx, r.top += dy, r.bottom += dy;
        c = p;
    }
    return r;
}

static RECT client_rect(struct win *w)
{
    int e = edge_of(w);
    int cw = w->r.right - w->r.left - 2 * e;
    int ch = w->r.bottom - w->r.top - caption_of(w) - (has_menu_bar(w) ? 20 : 0) - e;
    RECT r = { 0, 0, cw > 0 ? cw : 0, ch > 0 ? ch : 0 };
    return r;
}

static int visible(struct win *w)
{
    for (int d = 0; w && d < MAX_DEPTH; d++) {
        if (!(w->style & WS_VISIBLE)) return 0;
        if (!w->parent) return 1;
        w = find(w->parent);
    }
    return w != NULL;
}

static struct win *sort_wins[MAX_WINS];

static int by_z(const void *a, const void *b)
{
    const struct win *x = *(struct win *const *)a, *y = *(struct win *const *)b;
    if (x->topmost != y->topmost) return y->topmost - x->topmost;
    return y->z > x->z ? 1 : y->z < x->z ? -1 : 0;
}
static int by_handle(const void *a, const void *b)
{
    const struct win *x = *(struct win *const *)a, *y = *(struct win *const *)b;
    return x->h > y->h ? 1 : x->h < y->h ? -1 : 0;
}

/*
 * The children of parent (0: the top-level windows) in Z order, top first. Top-level windows
 * keep a Z order; children stay in the order they were made, as Windows adds each new child at
 * the bottom.
 */
static int siblings(H parent, H *out)
{
    int n = 0;
    for (int i = 0; i < MAX_WINS; i++)
        if (S->wins[i].h && S->wins[i].parent == parent) sort_wins[n++] = &S->wins[i];
    qsort(sort_wins, n, sizeof *sort_wins, parent ? by_handle : by_z);
    for (int i = 0; i < n; i++) out[i] = sort_wins[i]->h;
    return n;
}

static int descendants(H parent, H *out, int n, int depth)
{
    H kids[MAX_WINS];
    int k = siblings(parent, kids);
    for (int i = 0; i < k && n < MAX_WINS; i++) {
        out[n++] = kids[i];
        if (depth < MAX_DEPTH) n = descendants(kids[i], out, n, depth + 1);
    }
    return n;
}

/* ------------------------------------------------------------------ threads, focus, foreground */

static struct thread *thr(int pid, int tid, int create)
{
    struct thread *free_slot = NULL;
    for (int i = 0; i < MAX_THREADS; i++) {
        struct thread *t = &S->threads[i];
        if (t->tid == tid && t->pid == pid) return t;
        if (!t->tid && !free_slot) free_slot = t;
    }
    if (!create) return NULL;
    if (!free_slot) {
        sweep();
        for (int i = 0; i < MAX_THREADS && !free_slot; i++)
            if (!S->threads[i].tid) free_slot = &S->threads[i];
        if (!free_slot) return NULL;
    }
    memset(free_slot, 0, sizeof *free_slot);
    free_slot->pid = pid;
    free_slot->tid = tid;
    return free_slot;
}

/* The process a GUI thread belongs to, 0 if no such thread is known. */
static int pid_of_thread(int tid)
{
    if (tid == tid_now()) return getpid();
    for (int i = 0; i < MAX_THREADS; i++)
        if (S->threads[i].tid == tid && alive(S->threads[i].pid)) return S->threads[i].pid;
    for (int i = 0; i < MAX_WINS; i++)
        if (S->wins[i].h && S->wins[i].tid == tid && alive(S->wins[i].pid)) return S->wins[i].pid;
    return 0;
}

/* Makes a top-level window the active and foreground one, raising it. */
static void activate(struct win *w)
{
    w = root(w);
    S->foreground = w->h;
    raise_win(w, 0);
    struct thread *t = thr(w->pid, w->tid, 1);
    if (!t) return;
    t->active = w->h;
    struct win *f = live(t->focus);
    if (!f || root(f) != w) t->focus = w->h;
}

/* ------------------------------------------------------------------ sweeping out the dead */

/* Whether process pid is gone, asking the system once per process in one sweep. */
struct pids { int n, pid[64], gone[64]; };
static int gone(struct pids *seen, int pid)
{
    for (int i = 0; i < seen->n; i++)
        if (seen->pid[i] == pid) return seen->gone[i];
    int g = !alive(pid);
    if (seen->n < 64) seen->pid[seen->n] = pid, seen->gone[seen->n++] = g;
    return g;
}

static void sweep(void)
{
    struct pids seen = { 0 };
    for (int i = 0; i < MAX_WINS; i++)
        if (S->wins[i].h && gone(&seen, S->wins[i].pid)) memset(&S->wins[i], 0, sizeof S->wins[i]);
    /* Children go with their parents. */
    for (int changed = 1; changed;) {
        changed = 0;
        for (int i = 0; i < MAX_WINS; i++)
            if (S->wins[i].h && S->wins[i].parent && !find(S->wins[i].parent)) {
                memset(&S->wins[i], 0, sizeof S->wins[i]);
                changed = 1;
            }
    }
    for (int i = 0; i < MAX_MENUS; i++)
        if (S->menus[i].h && gone(&seen, S->menus[i].pid)) S->menus[i].h = 0;
    for (int i = 0; i < MAX_MSGS; i++)
        if (S->msgs[i].seq && gone(&seen, S->msgs[i].pid)) S->msgs[i].seq = 0;
    for (int i = 0; i < MAX_HOOKS; i++)
        if (S->hooks[i].h && gone(&seen, S->hooks[i].pid)) S->hooks[i].h = 0;
    for (int i = 0; i < MAX_EVENTS; i++)
        if (S->events[i].seq && gone(&seen, S->events[i].pid)) S->events[i].seq = 0, S->pending--;
    for (int i = 0; i < MAX_BUFS; i++)
        if (S->bufs[i].addr && gone(&seen, S->bufs[i].pid)) S->bufs[i].addr = 0;
    for (int i = 0; i < MAX_THREADS; i++)
        if (S->threads[i].tid && gone(&seen, S->threads[i].pid)) S->threads[i].tid = 0;
}

/* ------------------------------------------------------------------ win events */

static void init(void) { map_state(); }

/* Every exported function starts here. */
static void enter(void) { pthread_once(&once, init); }

/*
 * A thread that hooked win events gets the events waiting for it, one at a time, each callback
 * run with the lock released.
 */
static void deliver(void)
{
    if (!hooks_here || delivering || !__atomic_load_n(&S->pending, __ATOMIC_RELAXED)) return;
    delivering = 1;
    int pid = getpid(), tid = tid_now();
    for (;;) {
        struct event e = { 0 };
        uint64_t proc = 0;
        lock();
        struct event *next = NULL;
        for (int i = 0; i < MAX_EVENTS; i++) {
            struct event *x = &S->events[i];
            if (x->seq && x->pid == pid && x->tid == tid && (!next || x->seq < next->seq)) next = x;
        }
        if (next) {
            e = *next;
            next->seq = 0;
            S->pending--;
            for (int i = 0; i < MAX_HOOKS; i++)
                if (S->hooks[i].h == e.hook) proc = S->hooks[i].proc;
        }
        unlock();
        if (!next) break;
        if (proc) ((WINEVENTPROC)(uintptr_t)proc)(e.hook, e.event, e.hwnd, 0, 0, e.thread, e.time);
    }
    delivering = 0;
}

static void raise_event(DWORD event, H hwnd)
{
    lock();
    struct win *w = win(hwnd);
    for (int i = 0; w && i < MAX_HOOKS; i++) {
        struct hook *k = &S->hooks[i];
        if (!k->h || event < k->min || event > k->max) continue;
        if ((k->fpid && k->fpid != (DWORD)w->pid) || (k->ftid && k->ftid != (DWORD)w->tid)) continue;
        if ((k->flags & WINEVENT_SKIPOWNPROCESS) && k->pid == w->pid) continue;
        if ((k->flags & WINEVENT_SKIPOWNTHREAD) && k->tid == w->tid) continue;
        for (int j = 0; j < MAX_EVENTS; j++)
            if (!S->events[j].seq) {
                struct event e = { ++S->ev_seq, k->pid, k->tid, k->h, event, w->h, (DWORD)w->tid, ms_now() };
                S->events[j] = e;
                S->pending++;
                break;
            }
    }
    unlock();
}

/* Test and client hooks: a title-bar drag of the window starts and ends. */
void stub_begin_drag(H hwnd) { enter(); raise_event(0x000A, hwnd); }
void stub_end_drag(H hwnd) { enter(); raise_event(0x000B, hwnd); }

/* Moves the pretend cursor GetCursorPos and WindowFromPoint use. */
void stub_set_cursor(int x, int y)
{
    enter();
    lock();
    S->cursor.x = x, S->cursor.y = y;
    unlock();
}

/* ================================================================== user32: windows */

H CreateWindowExW(DWORD exStyle, const WCHAR *className, const WCHAR *windowName, DWORD style,
                  int x, int y, int w, int h, H parentOrOwner, H menuOrId, H instance, void *param)
{
    (void)instance, (void)param;
    enter();
    lock();
    struct win *p = parentOrOwner ? win(parentOrOwner) : NULL;
    struct win *n = NULL;
    if ((!parentOrOwner || p) && (!(style & WS_CHILD) || p) && (n = newwin())) {
        if ((uintptr_t)className < 0x10000) { /* an atom, e.g. 0x8002 for dialogs */
            char atom[16];
            snprintf(atom, sizeof atom, "#%u", (unsigned)(uintptr_t)className);
            wascii(n->cls, 64, atom);
        } else
            wcopy(n->cls, 64, className);
        wcopy(n->text, 256, windowName);
        if (!(style & (WS_CHILD | WS_POPUP))) style |= WS_CAPTION | WS_CLIPSIBLINGS; /* overlapped */
        if (x == CW_USEDEFAULT) x = y = 100;
        if (w == CW_USEDEFAULT) w = 800, h = 600;
        n->style = style;
        n->exstyle = exStyle;
        n->r = (RECT){ x, y, x + w, y + h };
        if (weq(n->cls, "msctls_statusbar32")) n->nparts = 1, n->right[0] = -1;
        if (style & WS_CHILD) {
            n->parent = p->h;
            n->id = (int)menuOrId;
        } else {
            n->owner = p ? root(p)->h : 0;
            n->menu = menuOrId;
            raise_win(n, 0);
            if (style & WS_VISIBLE) activate(n);
        }
    }
    H made = n ? n->h : 0;
    unlock();
    return made;
}

BOOL DestroyWindow(H hwnd)
{
    enter();
    lock();
    struct win *w = win(hwnd);
    if (w) destroy(w);
    unlock();
    return w != NULL;
}

BOOL SetWindowTextW(H hwnd, const WCHAR *text)
{
    enter();
    lock();
    struct win *w = win(hwnd);
    if (w) wcopy(w->text, 256, text);
    unlock();
    return w != NULL;
}

BOOL EnumWindows(WNDENUMPROC callback, LPARAM lParam)
{
    H list[MAX_WINS];
    enter();
    lock();
    sweep();
    int n = siblings(0, list);
    unlock();
    for (int i = 0; i < n; i++)
        if (!callback(list[i], lParam)) return 0;
    return 1;
}

BOOL EnumChildWindows(H parent, WNDENUMPROC callback, LPARAM lParam)
{
    H list[MAX_WINS];
    int n = 0;
    enter();
    lock();
    sweep();
    if (!parent || win(parent)) n = descendants(parent, list, 0, 0);
    unlock();
    for (int i = 0; i < n; i++)
        if (!callback(list[i], lParam)) break;
    return 1;
}

H GetWindow(H hwnd, UINT cmd)
{
    H list[MAX_WINS], out = 0;
    enter();
    lock();
    struct win *w = win(hwnd);
    if (w && cmd == 4) { /* GW_OWNER */
        struct win *o = live(w->owner);
        out = o ? o->h : 0;
    } else if (w && cmd == 5) { /* GW_CHILD */
        if (siblings(w->h, list)) out = list[0];
    } else if (w && cmd <= 3) { /* GW_HWNDFIRST, LAST, NEXT, PREV */
        int n = siblings(w->parent, list), at = 0;
        while (at < n && list[at] != w->h) at++;
        if (cmd == 0) out = list[0];
        else if (cmd == 1) out = list[n - 1];
        else if (cmd == 2) out = at + 1 < n ? list[at + 1] : 0;
        else out = at > 0 ? list[at - 1] : 0;
    }
    unlock();
    return out;
}

H GetParent(H hwnd)
{
    H out = 0;
    enter();
    lock();
    struct win *w = win(hwnd);
    if (w && (w->style & WS_CHILD)) out = w->parent;
    else if (w && (w->style & WS_POPUP) && live(w->owner)) out = w->owner;
    unlock();
    return out;
}

H SetParent(H child, H newParent)
{
    H old = 0;
    enter();
    lock();
    struct win *w = win(child), *p = newParent ? win(newParent) : NULL;
    if (w && (!newParent || p)) {
        old = w->parent;
        w->parent = p ? p->h : 0;
        if (!p) raise_win(w, 0);
    }
    unlock();
    return old;
}

BOOL IsWindow(H hwnd)
{
    enter();
    lock();
    BOOL ok = win(hwnd) != NULL;
    unlock();
    return ok;
}

BOOL IsWindowVisible(H hwnd)
{
    enter();
    lock();
    struct win *w = win(hwnd);
    BOOL ok = w && visible(w);
    unlock();
    return ok;
}

BOOL IsHungAppWindow(H hwnd) { (void)hwnd; enter(); return 0; }

BOOL IsChild(H parent, H hwnd)
{
    BOOL ok = 0;
    enter();
    lock();
    struct win *w = win(hwnd);
    for (int d = 0; w && !ok && (w->style & WS_CHILD) && w->parent && d < MAX_DEPTH; d++) {
        ok = w->parent == parent;
        w = live(w->parent);
    }
    unlock();
    return ok;
}

BOOL IsIconic(H hwnd)
{
    enter();
    lock();
    struct win *w = win(hwnd);
    BOOL ok = w && (w->style & WS_MINIMIZE);
    unlock();
    return ok;
}

DWORD GetWindowThreadProcessId(H hwnd, DWORD *pid)
{
    enter();
    lock();
    struct win *w = win(hwnd);
    DWORD tid = w ? (DWORD)w->tid : 0;
    if (pid) *pid = w ? (DWORD)w->pid : 0;
    unlock();
    return tid;
}

int GetDlgCtrlID(H hwnd)
{
    enter();
    lock();
    struct win *w = win(hwnd);
    int id = w && (w->style & WS_CHILD) ? w->id : 0;
    unlock();
    return id;
}

/* The deepest visible window under a screen point. */
H WindowFromPoint(POINT pt)
{
    H list[MAX_WINS], found = 0, parent = 0;
    enter();
    lock();
    for (int d = 0, go = 1; go && d < MAX_DEPTH; d++) {
        int n = siblings(parent, list);
        go = 0;
        for (int i = 0; i < n; i++) {
            struct win *w = live(list[i]);
            if (!w || !(w->style & WS_VISIBLE) || (w->style & WS_MINIMIZE)) continue;
            RECT r = screen_rect(w);
            if (pt.x >= r.left && pt.x < r.right && pt.y >= r.top && pt.y < r.bottom) {
                found = parent = w->h;
                go = 1;
                break;
            }
        }
    }
    unlock();
    return found;
}

H GetAncestor(H hwnd, UINT flags)
{
    H out = 0;
    enter();
    lock();
    struct win *w = win(hwnd);
    if (w && flags == 1) out = (w->style & WS_CHILD) ? w->parent : 0; /* GA_PARENT */
    else if (w && flags == 2) out = root(w)->h;                       /* GA_ROOT */
    else if (w && flags == 3) {                                       /* GA_ROOTOWNER */
        w = root(w);
        for (int d = 0; d < MAX_DEPTH; d++) {
            struct win *o = live(w->owner);
            if (!o) break;
            w = root(o);
        }
        out = w->h;
    }
    unlock();
    return out;
}

static int copy_out(WCHAR *buf, int max, const WCHAR *src) { return buf ? wcopy(buf, max, src) : 0; }

int GetWindowTextW(H hwnd, WCHAR *buf, int max)
{
    enter();
    lock();
    struct win *w = win(hwnd);
    int n = w ? copy_out(buf, max, w->text) : 0;
    if (!w && buf && max > 0) buf[0] = 0;
    unlock();
    return n;
}

int GetClassNameW(H hwnd, WCHAR *buf, int max)
{
    enter();
    lock();
    struct win *w = win(hwnd);
    int n = w ? copy_out(buf, max, w->cls) : 0;
    unlock();
    return n;
}

/* Window longs are 32-bit values widened with their sign, as GetWindowLongPtr returns them. */
LONG_PTR GetWindowLongPtrW(H hwnd, int index)
{
    LONG_PTR v = 0;
    enter();
    lock();
    struct win *w = win(hwnd);
    if (w && index == -16) v = (int32_t)w->style;
    else if (w && index == -20) v = (int32_t)w->exstyle;
    else if (w && index == -8) v = (LONG_PTR)((w->style & WS_CHILD) ? w->parent : w->owner);
    else if (w && index == -12) v = w->id;
    unlock();
    return v;
}

LONG_PTR SetWindowLongPtrW(H hwnd, int index, LONG_PTR value)
{
    LONG_PTR old = 0;
    enter();
    lock();
    struct win *w = win(hwnd);
    if (w && index == -16) old = (int32_t)w->style, w->style = (DWORD)value;
    else if (w && index == -20) old = (int32_t)w->exstyle, w->exstyle = (DWORD)value;
    else if (w && index == -12) old = w->id, w->id = (int)value;
    else if (w && index == -8) { /* the owner of a top-level window */
        old = (LONG_PTR)w->owner;
        if (value) win((H)value);
        w->owner = (H)value;
    }
    unlock();
    return old;
}

BOOL GetWindowRect(H hwnd, RECT *rect)
{
    enter();
    lock();
    struct win *w = win(hwnd);
    if (w) *rect = screen_rect(w);
    unlock();
    return w != NULL;
}

BOOL GetClientRect(H hwnd, RECT *rect)
{
    enter();
    lock();
    struct win *w = win(hwnd);
    if (w) *rect = client_rect(w);
    unlock();
    return w != NULL;
}

BOOL SetWindowPos(H hwnd, H after, int x, int y, int cx, int cy, UINT flags)
{
    enter();
    lock();
    struct win *w = win(hwnd);
    if (w) {
        if (!(flags & SWP_NOMOVE)) {
            w->r.right += x - w->r.left, w->r.bottom += y - w->r.top;
            w->r.left = x, w->r.top = y;
        }
        if (!(flags & SWP_NOSIZE)) {
            w->r.right = w->r.left + (cx > 0 ? cx : 0);
            w->r.bottom = w->r.top + (cy > 0 ? cy : 0);
        }
        if (flags & SWP_SHOWWINDOW) w->style |= WS_VISIBLE;
        if (flags & SWP_HIDEWINDOW) w->style &= ~WS_VISIBLE;
        if (!(flags & SWP_NOZORDER) && !w->parent) {
            struct win *a;
            if (after == (H)-1) w->topmost = 1, raise_win(w, 0);       /* HWND_TOPMOST */
            else if (after == (H)-2) w->topmost = 0, raise_win(w, 0);  /* HWND_NOTOPMOST */
            else if (after == 1) {                                      /* HWND_BOTTOM */
                int64_t low = w->z;
                for (int i = 0; i < MAX_WINS; i++)
                    if (S->wins[i].h && !S->wins[i].parent && S->wins[i].z < low) low = S->wins[i].z;
                w->z = low - 1;
            } else if (after && (a = win(after)) && a != w && !a->parent) { /* just below a */
                for (int i = 0; i < MAX_WINS; i++)
                    if (S->wins[i].h && !S->wins[i].parent && S->wins[i].z < a->z) S->wins[i].z--;
                w->z = a->z - 1;
                w->topmost = a->topmost;
            } else if (!after)                                          /* HWND_TOP */
                raise_win(w, 0);
        }
        if (!(flags & SWP_NOACTIVATE) && !(w->style & WS_CHILD)) {
            int64_t z = w->z;
            activate(w);
            if (flags & SWP_NOZORDER) w->z = z; /* activated where it stands */
        }
    }
    unlock();
    return w != NULL;
}

BOOL ShowWindow(H hwnd, int cmd)
{
    BOOL was = 0;
    enter();
    lock();
    struct win *w = win(hwnd);
    if (w) {
        int act = 0;
        was = (w->style & WS_VISIBLE) != 0;
        switch (cmd) {
        case 0: w->style &= ~WS_VISIBLE; break;                                        /* SW_HIDE */
        case 2: case 6: case 7: case 11: w->style |= WS_VISIBLE | WS_MINIMIZE; break;  /* minimize */
        case 3: w->style = (w->style & ~WS_MINIMIZE) | WS_VISIBLE | WS_MAXIMIZE; act = 1; break;
        case 4: w->style = (w->style & ~WS_MINIMIZE) | WS_VISIBLE; break;              /* SW_SHOWNOACTIVATE */
        case 8: w->style |= WS_VISIBLE; break;                                         /* SW_SHOWNA */
        case 1: case 9: case 10: w->style = (w->style & ~(WS_MINIMIZE | WS_MAXIMIZE)) | WS_VISIBLE; act = 1; break;
        default: w->style |= WS_VISIBLE; act = 1; break;                               /* SW_SHOW */
        }
        if (act && !(w->style & WS_CHILD)) activate(w);
    }
    unlock();
    return was;
}

/* gdi32 regions: only whether a window has one is kept. */
H CreateRectRgn(int l, int t, int r, int b)
{
    (void)l, (void)t, (void)r, (void)b;
    enter();
    return RGN_BASE + 4 * (__atomic_add_fetch(&region_serial, 1, __ATOMIC_RELAXED) % 0x1000000);
}

BOOL DeleteObject(H object) { enter(); return object != 0; }

int SetWindowRgn(H hwnd, H region, BOOL redraw)
{
    (void)redraw;
    enter();
    lock();
    struct win *w = win(hwnd);
    if (w) w->region = region != 0;
    unlock();
    return w != NULL;
}

int GetWindowRgn(H hwnd, H dest)
{
    (void)dest;
    enter();
    lock();
    struct win *w = win(hwnd);
    int kind = w && w->region ? 2 : 0; /* SIMPLEREGION : ERROR */
    unlock();
    return kind;
}

/* ================================================================== user32: menus */

static struct menu *menu_of(H h)
{
    for (int i = 0; h && i < MAX_MENUS; i++)
        if (S->menus[i].h == h) {
            if (alive(S->menus[i].pid)) return &S->menus[i];
            S->menus[i].h = 0;
            return NULL;
        }
    return NULL;
}

/* An item by position, or by command id searched through the submenus too. */
static struct item *item_of(struct menu *m, UINT item, UINT flags, int depth)
{
    if (!m) return NULL;
    if (flags & MF_BYPOSITION) return item < (UINT)m->n ? &m->items[item] : NULL;
    for (int i = 0; i < m->n; i++) {
        struct item *it = &m->items[i];
        if (!(it->flags & MF_POPUP) && !(it->flags & MF_SEPARATOR) && it->id == item) return it;
        if ((it->flags & MF_POPUP) && depth < MAX_DEPTH) {
            struct item *sub = item_of(menu_of(it->sub), item, flags, depth + 1);
            if (sub) return sub;
        }
    }
    return NULL;
}

static H new_menu(void)
{
    H h = 0;
    enter();
    lock();
    for (int pass = 0; pass < 2 && !h; pass++) {
        for (int i = 0; i < MAX_MENUS && !h; i++)
            if (!S->menus[i].h) {
                memset(&S->menus[i], 0, sizeof S->menus[i]);
                h = S->menus[i].h = MENU_BASE + 4 * ++S->menu_serial;
                S->menus[i].pid = getpid();
            }
        if (!h) sweep();
    }
    unlock();
    return h;
}

H CreateMenu(void) { return new_menu(); }
H CreatePopupMenu(void) { return new_menu(); }

BOOL AppendMenuW(H hmenu, UINT flags, uint64_t idOrSubmenu, const WCHAR *text)
{
    enter();
    lock();
    struct menu *m = menu_of(hmenu);
    BOOL ok = m && m->n < MAX_ITEMS;
    if (ok) {
        struct item *it = &m->items[m->n++];
        memset(it, 0, sizeof *it);
        it->flags = flags;
        if (flags & MF_POPUP) it->sub = idOrSubmenu, it->id = 0xFFFFFFFFu;
        else if (!(flags & MF_SEPARATOR)) it->id = (UINT)idOrSubmenu;
        if (!(flags & MF_SEPARATOR)) wcopy(it->text, 64, text);
    }
    unlock();
    return ok;
}

DWORD CheckMenuItem(H hmenu, UINT id, UINT flags)
{
    enter();
    lock();
    struct item *it = item_of(menu_of(hmenu), id, flags, 0);
    DWORD prev = it ? it->flags & MF_CHECKED : 0xFFFFFFFFu;
    if (it) it->flags = (it->flags & ~MF_CHECKED) | (flags & MF_CHECKED);
    unlock();
    return prev;
}

H GetMenu(H hwnd)
{
    enter();
    lock();
    struct win *w = win(hwnd);
    H m = w && !(w->style & WS_CHILD) ? w->menu : 0;
    unlock();
    return m;
}

BOOL SetMenu(H hwnd, H hmenu)
{
    enter();
    lock();
    struct win *w = win(hwnd);
    BOOL ok = w && !(w->style & WS_CHILD) && (!hmenu || menu_of(hmenu));
    if (ok) w->menu = hmenu;
    unlock();
    return ok;
}

BOOL DrawMenuBar(H hwnd) { return IsWindow(hwnd); }

int GetMenuItemCount(H hmenu)
{
    enter();
    lock();
    struct menu *m = menu_of(hmenu);
    int n = m ? m->n : -1;
    unlock();
    return n;
}

UINT GetMenuItemID(H hmenu, int pos)
{
    enter();
    lock();
    struct item *it = pos < 0 ? NULL : item_of(menu_of(hmenu), (UINT)pos, MF_BYPOSITION, 0);
    UINT id = !it || (it->flags & MF_POPUP) ? 0xFFFFFFFFu : it->id;
    unlock();
    return id;
}

UINT GetMenuState(H hmenu, UINT item, UINT flags)
{
    enter();
    lock();
    struct item *it = item_of(menu_of(hmenu), item, flags, 0);
    UINT state = 0xFFFFFFFFu;
    if (it && (it->flags & MF_POPUP)) {
        struct menu *sub = menu_of(it->sub);
        state = ((sub ? sub->n : 0) << 8) | (it->flags & 0xFF);
    } else if (it)
        state = it->flags;
    unlock();
    return state;
}

H GetSubMenu(H hmenu, int pos)
{
    enter();
    lock();
    struct item *it = pos < 0 ? NULL : item_of(menu_of(hmenu), (UINT)pos, MF_BYPOSITION, 0);
    H sub = it && (it->flags & MF_POPUP) ? it->sub : 0;
    unlock();
    return sub;
}

int GetMenuStringW(H hmenu, UINT item, WCHAR *buf, int max, UINT flags)
{
    enter();
    lock();
    struct item *it = item_of(menu_of(hmenu), item, flags, 0);
    int n = 0;
    if (it && (!buf || max <= 0)) n = (int)wlen(it->text);
    else if (it) n = wcopy(buf, max, it->text);
    else if (buf && max > 0) buf[0] = 0;
    unlock();
    return n;
}

BOOL GetMenuBarInfo(H hwnd, int32_t idObject, int32_t idItem, MENUBARINFO *info)
{
    (void)idItem;
    enter();
    lock();
    struct win *w = win(hwnd);
    BOOL ok = idObject == -3 && w && has_menu_bar(w); /* OBJID_MENU */
    if (ok) {
        RECT r = screen_rect(w);
        int e = edge_of(w), top = r.top + caption_of(w);
        info->rcBar = (RECT){ r.left + e, top, r.right - e, top + 20 };
        info->hMenu = w->menu;
        info->hwndMenu = 0;
        info->flags = 0;
    }
    unlock();
    return ok;
}

/* ================================================================== user32: messages */

BOOL PostMessageW(H hwnd, UINT message, WPARAM wParam, LPARAM lParam)
{
    BOOL ok = 0;
    enter();
    lock();
    struct win *w = win(hwnd);
    for (int pass = 0; w && pass < 2 && !ok; pass++) {
        for (int i = 0; i < MAX_MSGS && !ok; i++)
            if (!S->msgs[i].seq) {
                struct msg m = { ++S->msg_seq, w->pid, w->h, message, wParam, lParam, ms_now() };
                S->msgs[i] = m;
                ok = 1;
            }
        if (!ok) sweep();
    }
    unlock();
    return ok;
}

/* Takes the calling process's next posted message: for hwnd 0 any, for -1 those with no window,
 * otherwise those for that window or its children. */
BOOL PeekMessageW(MSG *out, H hwnd, UINT min, UINT max, UINT remove)
{
    enter();
    deliver();
    lock();
    struct msg *best = NULL;
    int pid = getpid();
    for (int i = 0; i < MAX_MSGS; i++) {
        struct msg *m = &S->msgs[i];
        if (!m->seq || m->pid != pid || (best && best->seq < m->seq)) continue;
        if ((min || max) && (m->message < min || m->message > max)) continue;
        if (hwnd == (H)-1 && m->hwnd) continue;
        if (hwnd && hwnd != (H)-1 && m->hwnd != hwnd) {
            struct win *c = live(m->hwnd);
            int under = 0;
            for (int d = 0; c && c->parent && !under && d < MAX_DEPTH; d++) under = c->parent == hwnd, c = find(c->parent);
            if (!under) continue;
        }
        best = m;
    }
    if (best) {
        MSG m = { best->hwnd, best->message, best->wp, best->lp, best->time, S->cursor };
        *out = m;
        if (remove & 1) best->seq = 0; /* PM_REMOVE */
    }
    unlock();
    return best != NULL;
}

/* Where a write into process pid at address addr lands: a VirtualAllocEx buffer of that process,
 * or, for the caller's own process, the address itself. */
static void *target_memory(int pid, uint64_t addr, size_t *room)
{
    for (int i = 0; i < MAX_BUFS; i++) {
        struct buf *b = &S->bufs[i];
        if (b->addr && b->pid == pid && addr >= b->addr && addr < b->addr + BUF_BYTES) {
            *room = b->addr + BUF_BYTES - addr;
            return b->data + (addr - b->addr);
        }
    }
    *room = (size_t)-1;
    return pid == getpid() ? (void *)(uintptr_t)addr : NULL;
}

/* The status bar's answers, from the parts its owner set. */
static LRESULT answer(struct win *w, UINT message, WPARAM wParam, LPARAM lParam)
{
    size_t room;
    if (!weq(w->cls, "msctls_statusbar32")) return 0;
    switch (message) {
    case SB_SETPARTS: {
        const int32_t *right = (const int32_t *)(uintptr_t)lParam;
        if (!right || wParam == 0) return 0;
        w->nparts = wParam > MAX_PARTS ? MAX_PARTS : (int)wParam;
        for (int i = 0; i < w->nparts; i++) w->right[i] = right[i];
        return 1;
    }
    case SB_SETTEXTW: {
        int part = (int)(wParam & 0xFF);
        const WCHAR *text = (const WCHAR *)(uintptr_t)lParam;
        if (part >= MAX_PARTS) return 0;
        int n = 0;
        for (; text && text[n] && n < PART_CHARS - 1; n++) w->part[part][n] = text[n] < 0x100 ? (char)text[n] : '?';
        w->part[part][n] = 0;
        return 1;
    }
    case SB_GETPARTS: {
        int32_t *out = lParam ? target_memory(w->pid, (uint64_t)lParam, &room) : NULL;
        for (int i = 0; out && i < w->nparts && i < (int)wParam && (size_t)(i + 1) * 4 <= room; i++) out[i] = w->right[i];
        return w->nparts;
    }
    case SB_GETTEXTA: {
        int part = (int)(wParam & 0xFF);
        const char *text = part < MAX_PARTS ? w->part[part] : "";
        size_t len = strlen(text);
        char *out = lParam ? target_memory(w->pid, (uint64_t)lParam, &room) : NULL;
        if (out && room > 0) {
            size_t n = len < room - 1 ? len : room - 1;
            memcpy(out, text, n);
            out[n] = 0;
        }
        return (LRESULT)(len & 0xFFFF); /* MAKELONG(length, type 0) */
    }
    }
    return 0;
}

LRESULT SendMessageW(H hwnd, UINT message, WPARAM wParam, LPARAM lParam)
{
    enter();
    lock();
    struct win *w = win(hwnd);
    LRESULT r = w ? answer(w, message, wParam, lParam) : 0;
    unlock();
    return r;
}

LRESULT SendMessageTimeoutW(H hwnd, UINT message, WPARAM wParam, LPARAM lParam, UINT flags, UINT timeoutMs, uint64_t *result)
{
    (void)flags, (void)timeoutMs;
    enter();
    lock();
    struct win *w = win(hwnd);
    LRESULT r = w ? answer(w, message, wParam, lParam) : 0;
    unlock();
    if (w && result) *result = (uint64_t)r;
    return w != NULL;
}

/* ================================================================== user32: focus, foreground, input */

BOOL AttachThreadInput(DWORD attach, DWORD to, BOOL on)
{
    BOOL ok = 0;
    enter();
    lock();
    int pa = pid_of_thread((int)attach), pb = pid_of_thread((int)to);
    if (attach != to && pa && pb) {
        struct thread *a = thr(pa, (int)attach, 1), *b = thr(pb, (int)to, 1);
        if (a && b && on) a->attached = (int)to, b->attached = (int)attach, ok = 1;
        else if (a && b) {
            if (a->attached == (int)to) a->attached = 0;
            if (b->attached == (int)attach) b->attached = 0;
            ok = 1;
        }
    }
    unlock();
    return ok;
}

/* Focus belongs to a thread's input; threads joined by AttachThreadInput share it. */
H GetFocus(void)
{
    H out = 0;
    enter();
    lock();
    int tid = tid_now();
    struct thread *me = thr(getpid(), tid, 0);
    if (me) {
        struct thread *other = me->attached ? thr(pid_of_thread(me->attached), me->attached, 0) : NULL;
        struct win *f = live(me->focus);
        if (f && f->tid == tid) out = f->h;
        if (other && (f = live(other->focus))) out = f->h;
    }
    unlock();
    return out;
}

H SetFocus(H hwnd)
{
    H prev = 0;
    enter();
    lock();
    int tid = tid_now();
    struct thread *me = thr(getpid(), tid, 1);
    struct win *w = hwnd ? win(hwnd) : NULL;
    if (me && !hwnd) {
        prev = me->focus, me->focus = 0;
    } else if (me && w && (w->tid == tid || me->attached == w->tid)) {
        struct thread *t = thr(w->pid, w->tid, 1);
        if (t) {
            prev = t->focus;
            t->focus = w->h;
            t->active = root(w)->h;
        }
    }
    unlock();
    return prev;
}

H GetForegroundWindow(void)
{
    enter();
    lock();
    struct win *w = live(S->foreground);
    H h = w ? w->h : 0;
    unlock();
    return h;
}

BOOL SetForegroundWindow(H hwnd)
{
    enter();
    lock();
    struct win *w = win(hwnd);
    if (w) activate(w);
    unlock();
    return w != NULL;
}

BOOL GetGUIThreadInfo(DWORD tid, GUITHREADINFO *info)
{
    BOOL ok = 0;
    enter();
    lock();
    if (!tid) { /* the foreground thread */
        struct win *f = live(S->foreground);
        tid = f ? (DWORD)f->tid : 0;
    }
    int pid = tid ? pid_of_thread((int)tid) : 0;
    if (pid && info->cbSize == sizeof *info) {
        struct thread *t = thr(pid, (int)tid, 0);
        struct win *f = t ? live(t->focus) : NULL, *a = t ? live(t->active) : NULL;
        memset((char *)info + 4, 0, sizeof *info - 4);
        info->focus = f ? f->h : 0;
        info->active = a ? a->h : 0;
        ok = 1;
    }
    unlock();
    return ok;
}

/* No key or button is ever down here. */
short GetAsyncKeyState(int vk) { (void)vk; enter(); return 0; }

BOOL GetCursorPos(POINT *pt)
{
    enter();
    lock();
    *pt = S->cursor;
    unlock();
    return 1;
}

/* ================================================================== user32: hooks */

H SetWinEventHook(DWORD eventMin, DWORD eventMax, H module, WINEVENTPROC proc, DWORD pid, DWORD tid, DWORD flags)
{
    (void)module;
    H h = 0;
    enter();
    if (!proc) return 0;
    lock();
    for (int pass = 0; pass < 2 && !h; pass++) {
        for (int i = 0; i < MAX_HOOKS && !h; i++)
            if (!S->hooks[i].h) {
                struct hook k = { HOOK_BASE + 4 * ++S->hook_serial, getpid(), tid_now(),
                                  eventMin, eventMax, pid, tid, flags, (uint64_t)(uintptr_t)proc };
                S->hooks[i] = k;
                h = k.h;
            }
        if (!h) sweep();
    }
    unlock();
    if (h) hooks_here = 1;
    return h;
}

BOOL UnhookWinEvent(H hook)
{
    BOOL ok = 0;
    enter();
    lock();
    for (int i = 0; i < MAX_HOOKS; i++)
        if (hook && S->hooks[i].h == hook) S->hooks[i].h = 0, ok = 1;
    unlock();
    return ok;
}

/* Keys typed here go to X, never through this library, so a keyboard hook would never be
 * called: it is refused, and the manager takes its tab keys only while it has the keyboard. */
H SetWindowsHookExW(int id, void *proc, H module, DWORD tid)
{
    (void)id, (void)proc, (void)module, (void)tid;
    enter();
    return 0;
}

BOOL UnhookWindowsHookEx(H hook) { (void)hook; enter(); return 0; }

LRESULT CallNextHookEx(H hook, int code, WPARAM wParam, LPARAM lParam)
{
    (void)hook, (void)code, (void)wParam, (void)lParam;
    enter();
    return 0;
}

/* ================================================================== user32: features that are off here */

int SetThreadDpiHostingBehavior(int value) { (void)value; enter(); return 0; }
BOOL FlashWindowEx(void *info) { (void)info; enter(); return 0; }
BOOL PrintWindow(H hwnd, H hdc, UINT flags) { (void)hwnd, (void)hdc, (void)flags; enter(); return 0; }

/* dwmapi: desktop composition is not available. */
#define DWM_E_COMPOSITIONDISABLED ((int32_t)0x80263001)
int32_t DwmSetWindowAttribute(H hwnd, DWORD attr, const void *value, DWORD size)
{
    (void)hwnd, (void)attr, (void)value, (void)size;
    enter();
    return DWM_E_COMPOSITIONDISABLED;
}
int32_t DwmInvalidateIconicBitmaps(H hwnd) { (void)hwnd; enter(); return DWM_E_COMPOSITIONDISABLED; }
int32_t DwmSetIconicThumbnail(H hwnd, H bitmap, DWORD flags)
{
    (void)hwnd, (void)bitmap, (void)flags;
    enter();
    return DWM_E_COMPOSITIONDISABLED;
}
int32_t DwmSetIconicLivePreviewBitmap(H hwnd, H bitmap, POINT *origin, DWORD flags)
{
    (void)hwnd, (void)bitmap, (void)origin, (void)flags;
    enter();
    return DWM_E_COMPOSITIONDISABLED;
}

/* uxtheme: with visual styles off, setting a window's theme is accepted and changes nothing. */
int32_t SetWindowTheme(H hwnd, const WCHAR *appName, const WCHAR *subIdList)
{
    (void)hwnd, (void)appName, (void)subIdList;
    enter();
    return 0;
}

/* ================================================================== kernel32 */

DWORD GetCurrentThreadId(void) { enter(); return (DWORD)tid_now(); }

H GetModuleHandleW(const WCHAR *name) { (void)name; enter(); return MODULE_HANDLE; }

static int pid_of_process(H process)
{
    if (process == (H)-1) return getpid(); /* GetCurrentProcess() */
    if (process < PROC_BASE || process >= RGN_BASE || (process & 3)) return 0;
    return (int)((process - PROC_BASE) / 4);
}

H OpenProcess(DWORD access, BOOL inherit, DWORD pid)
{
    (void)access, (void)inherit;
    enter();
    return pid && pid < 0x1000000 && alive((int)pid) ? PROC_BASE + 4 * (H)pid : 0;
}

BOOL CloseHandle(H handle) { enter(); return handle != 0; }

void *VirtualAllocEx(H process, void *address, size_t size, DWORD type, DWORD protect)
{
    (void)address, (void)type, (void)protect;
    uint64_t addr = 0;
    int pid = pid_of_process(process);
    enter();
    if (!pid || !alive(pid) || size > BUF_BYTES) return NULL;
    lock();
    for (int pass = 0; pass < 2 && !addr; pass++) {
        for (int i = 0; i < MAX_BUFS && !addr; i++)
            if (!S->bufs[i].addr) {
                memset(&S->bufs[i], 0, sizeof S->bufs[i]);
                addr = S->bufs[i].addr = BUF_BASE + 0x1000 * ++S->buf_serial;
                S->bufs[i].pid = pid;
            }
        if (!addr) sweep();
    }
    unlock();
    return (void *)(uintptr_t)addr;
}

BOOL VirtualFreeEx(H process, void *address, size_t size, DWORD type)
{
    (void)size, (void)type;
    BOOL ok = 0;
    int pid = pid_of_process(process);
    enter();
    lock();
    for (int i = 0; i < MAX_BUFS; i++)
        if (S->bufs[i].addr && S->bufs[i].addr == (uint64_t)(uintptr_t)address && S->bufs[i].pid == pid)
            S->bufs[i].addr = 0, ok = 1;
    unlock();
    return ok;
}

BOOL ReadProcessMemory(H process, const void *address, void *buffer, size_t size, size_t *read)
{
    size_t room = 0, n = 0;
    int pid = pid_of_process(process);
    enter();
    lock();
    void *from = pid ? target_memory(pid, (uint64_t)(uintptr_t)address, &room) : NULL;
    if (from) {
        n = size < room ? size : room;
        memcpy(buffer, from, n);
    }
    unlock();
    if (read) *read = n;
    return from && n == size;
}

/* Deletes a file. A path naming an alternate stream ("file:Zone.Identifier") names nothing that
 * exists on this file system. */
BOOL DeleteFileW(const WCHAR *path)
{
    char out[4096];
    size_t o = 0;
    enter();
    for (size_t i = 0; path && path[i] && o + 4 < sizeof out; i++) {
        uint32_t c = path[i];
        if (c >= 0xD800 && c < 0xDC00 && path[i + 1] >= 0xDC00 && path[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (path[++i] - 0xDC00);
        if (c == '\\') c = '/';
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) out[o++] = (char)(0xC0 | c >> 6), out[o++] = (char)(0x80 | (c & 0x3F));
        else if (c < 0x10000)
            out[o++] = (char)(0xE0 | c >> 12), out[o++] = (char)(0x80 | ((c >> 6) & 0x3F)), out[o++] = (char)(0x80 | (c & 0x3F));
        else
            out[o++] = (char)(0xF0 | c >> 18), out[o++] = (char)(0x80 | ((c >> 12) & 0x3F)),
            out[o++] = (char)(0x80 | ((c >> 6) & 0x3F)), out[o++] = (char)(0x80 | (c & 0x3F));
    }
    out[o] = 0;
    const char *name = strrchr(out, '/');
    if (!o || strchr(name ? name : out, ':')) return 0;
    return unlink(out) == 0;
}

/* The process already has the terminal it was started from. */
BOOL AttachConsole(DWORD pid) { (void)pid; enter(); return 1; }
BOOL AllocConsole(void) { enter(); return 1; }
