/* winstub.c: a stand-in for the Windows calls (user32, kernel32, shell32, dwmapi, shcore,
 * UIAutomationCore, oleaut32) that Calsavel.exe and Setup.exe make through [DllImport], for
 * running them under Mono on Linux. It is not Windows: Mono maps those DLL names here
 * (dllmap in <exe>.config) and the C# stays as it is.
 *
 * Each entry point has the name Mono looks up (the plain name for the default/Ansi charset,
 * name + "W" for CharSet.Unicode, which Mono tries first) and the parameter layout of the C#
 * declaration. Window, DPI, hook, foreground and automation calls answer neutrally: no such
 * window, failure where the C# falls back, DPI 96, hooks that never call back. The machine's
 * real figures stand behind what the code depends on: RAM and page file (/proc/meminfo), the
 * process table (/proc), the processor cores (/sys), the thread's CPU time.
 *
 * Build: gcc -shared -fPIC -O2 -Wall -o libwinstub.so winstub.c   (or: make) */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/resource.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;           /* C# bool marshals as a 4-byte Win32 BOOL */
typedef void *HANDLE;
typedef uint16_t WCHAR;     /* CharSet.Unicode strings are UTF-16 */
typedef struct { int x, y; } POINT;
typedef struct { int l, t, r, b; } RECT;

#define E_NOTIMPL ((int)0x80004001)
#define E_FAIL ((int)0x80004005)
#define ERROR_NOT_SUPPORTED 50    /* written to errno, which Mono reads for SetLastError */
#define ERROR_INSUFFICIENT_BUFFER 122
#define STUB(type, name, value, params) type name params { return value; }

/* ---- Windows and messages (user32): no such window, nothing to report ---- */
STUB(BOOL, PrintWindow, 0, (HANDLE h, HANDLE hdc, unsigned flags))
STUB(BOOL, IsWindowVisible, 0, (HANDLE h))
STUB(BOOL, IsIconic, 0, (HANDLE h))
STUB(BOOL, IsChild, 0, (HANDLE parent, HANDLE child))
STUB(BOOL, ShowWindow, 0, (HANDLE h, int cmd))                  /* "was hidden" */
STUB(BOOL, SetForegroundWindow, 1, (HANDLE h))
STUB(BOOL, AllowSetForegroundWindow, 1, (int pid))
STUB(HANDLE, GetForegroundWindow, NULL, (void))
STUB(HANDLE, GetWindow, NULL, (HANDLE h, unsigned cmd))
STUB(HANDLE, GetParent, NULL, (HANDLE h))
STUB(HANDLE, WindowFromPoint, NULL, (POINT p))
STUB(HANDLE, FindWindowW, NULL, (const WCHAR *cls, const WCHAR *title))
STUB(HANDLE, FindWindowExW, NULL, (HANDLE parent, HANDLE after, const WCHAR *cls, const WCHAR *title))
STUB(BOOL, DestroyWindow, 1, (HANDLE h))
STUB(BOOL, RedrawWindow, 1, (HANDLE h, const RECT *r, HANDLE rgn, unsigned flags))
STUB(BOOL, SetWindowPos, 1, (HANDLE h, HANDLE after, int x, int y, int cx, int cy, unsigned flags))
STUB(BOOL, SetLayeredWindowAttributes, 1, (HANDLE h, unsigned key, unsigned char alpha, unsigned flags))
STUB(BOOL, ReleaseCapture, 1, (void))
STUB(intptr_t, SendMessage, 0, (HANDLE h, int msg, intptr_t w, intptr_t l))
STUB(BOOL, GetScrollInfo, 0, (HANDLE h, int bar, void *si))    /* the caller then scrolls the page */
STUB(BOOL, GetMonitorInfo, 0, (HANDLE monitor, void *mi))
STUB(BOOL, EnumWindows, 1, (void *callback, intptr_t l))         /* no windows: never calls back */
STUB(BOOL, EnumThreadWindows, 1, (unsigned tid, void *callback, intptr_t l))
STUB(HANDLE, MonitorFromWindow, (HANDLE)1, (HANDLE h, int flags))
STUB(HANDLE, MonitorFromPoint, (HANDLE)1, (POINT p, unsigned flags))
STUB(BOOL, SetProcessDPIAware, 1, (void))
STUB(unsigned, GetDpiForSystem, 96, (void))
STUB(unsigned, GetDpiForWindow, 96, (HANDLE h))
STUB(HANDLE, SetThreadDpiAwarenessContext, NULL, (HANDLE ctx))  /* failed: nothing to restore */
STUB(BOOL, UnhookWindowsHookEx, 1, (HANDLE hook))
STUB(intptr_t, CallNextHookEx, 0, (HANDLE hook, int code, intptr_t w, intptr_t l))

BOOL GetWindowRect(HANDLE h, RECT *r) { if (r) memset(r, 0, sizeof *r); return 0; }
BOOL GetClientRect(HANDLE h, RECT *r) { if (r) memset(r, 0, sizeof *r); return 0; }
BOOL ClientToScreen(HANDLE h, POINT *p) { return 0; }
int GetWindowTextW(HANDLE h, WCHAR *s, int n) { if (s && n > 0) s[0] = 0; return 0; }
int GetClassNameW(HANDLE h, WCHAR *s, int n) { if (s && n > 0) s[0] = 0; return 0; }
unsigned GetWindowThreadProcessId(HANDLE h, unsigned *pid) { if (pid) *pid = 0; return 0; }
/* MSG as SoloBusy declares it: 48 bytes on 64-bit. No message is ever waiting. */
BOOL PeekMessage(void *msg, HANDLE h, unsigned min, unsigned max, unsigned remove)
{ if (msg) memset(msg, 0, 6 * sizeof(void *)); return 0; }

/* A hook is a fake, distinct, non-zero handle; its procedure is never called. */
static intptr_t hooks = 0x5000;
HANDLE SetWindowsHookEx(int id, void *proc, HANDLE module, unsigned tid)
{ return (HANDLE)__sync_add_and_fetch(&hooks, 4); }

/* Window longs are remembered, so a later Get reads what Set wrote; EnableWindow keeps
 * WS_DISABLED in GWL_STYLE as Windows does. Nothing reaches the real (Mono) window. */
#define GWL_STYLE (-16)
#define WS_DISABLED 0x08000000
static struct { HANDLE h; int index, value; } longs[512];
static int nlongs;
static pthread_mutex_t longs_lock = PTHREAD_MUTEX_INITIALIZER;
static int window_long(HANDLE h, int index, int set, int value)
{
    pthread_mutex_lock(&longs_lock);
    int i = 0, old = 0;
    while (i < nlongs && (longs[i].h != h || longs[i].index != index)) i++;
    if (i < nlongs) old = longs[i].value;
    if (set) {
        if (i == nlongs) i = nlongs < 512 ? nlongs++ : (int)((uintptr_t)h % 512);
        longs[i].h = h; longs[i].index = index; longs[i].value = value;
    }
    pthread_mutex_unlock(&longs_lock);
    return old;
}
int GetWindowLong(HANDLE h, int index) { return window_long(h, index, 0, 0); }
int SetWindowLong(HANDLE h, int index, int v) { return window_long(h, index, 1, v); }
BOOL IsWindowEnabled(HANDLE h) { return !(GetWindowLong(h, GWL_STYLE) & WS_DISABLED); }
BOOL EnableWindow(HANDLE h, BOOL enable)
{
    int style = GetWindowLong(h, GWL_STYLE);
    SetWindowLong(h, GWL_STYLE, enable ? style & ~WS_DISABLED : style | WS_DISABLED);
    return (style & WS_DISABLED) != 0;            /* non-zero: it was disabled before */
}

/* ---- Shell, desktop composition, DPI, automation, OLE: declined or neutral ---- */
int SHGetKnownFolderPath(const void *id, unsigned flags, HANDLE token, WCHAR **path)
{ if (path) *path = NULL; return E_FAIL; }       /* the caller falls back to ~/Downloads */
STUB(int, SHFileOperationW, ERROR_NOT_SUPPORTED, (void *op))   /* no recycle bin: nothing moved */
STUB(int, DwmSetWindowAttribute, 0, (HANDLE h, int attr, const int *value, int size))
int GetDpiForMonitor(HANDLE monitor, int type, unsigned *x, unsigned *y)
{ if (x) *x = 96; if (y) *y = 96; return 0; }
STUB(intptr_t, UiaReturnRawElementProvider, 0, (HANDLE h, intptr_t w, intptr_t l, void *provider))
int UiaHostProviderFromHwnd(HANDLE h, void **provider) { if (provider) *provider = NULL; return 0; }
int OleCreatePictureIndirect(void *desc, void *iid, BOOL own, void **pic)
{ if (pic) *pic = NULL; return E_NOTIMPL; }

/* ---- Files: no 8.3 names, no NTFS junctions (the callers keep the long path) ---- */
unsigned GetShortPathNameW(const WCHAR *path, WCHAR *out, unsigned n)
{ if (out && n) out[0] = 0; errno = ERROR_NOT_SUPPORTED; return 0; }
HANDLE CreateFileW(const WCHAR *name, unsigned access, unsigned share, void *sa, unsigned disp,
                   unsigned flags, HANDLE tmpl)
{ errno = ERROR_NOT_SUPPORTED; return (HANDLE)-1; }               /* INVALID_HANDLE_VALUE */
BOOL DeviceIoControl(HANDLE h, unsigned code, void *in, int nin, void *out, int nout, int *got, void *ov)
{ if (got) *got = 0; errno = ERROR_NOT_SUPPORTED; return 0; }

/* ---- Console (Setup.exe): every call succeeds; the mode set is the mode read ---- */
static unsigned console_mode[3] = { 0x1f7, 0x3, 0x3 };   /* Windows' defaults: in, out, err */
HANDLE GetStdHandle(int n) { return n <= -10 && n >= -12 ? (HANDLE)(intptr_t)(-9 - n) : (HANDLE)-1; }
BOOL GetConsoleMode(HANDLE h, unsigned *mode)
{
    intptr_t i = (intptr_t)h - 1;
    if (mode) *mode = i >= 0 && i < 3 ? console_mode[i] : 0x3;
    return 1;
}
BOOL SetConsoleMode(HANDLE h, unsigned mode)
{ intptr_t i = (intptr_t)h - 1; if (i >= 0 && i < 3) console_mode[i] = mode; return 1; }

/* ---- Threads: the caller's own thread, its real CPU time ---- */
#define PSEUDO_THREAD ((HANDLE)(intptr_t)-2)
HANDLE GetCurrentThread(void) { return PSEUDO_THREAD; }
unsigned GetCurrentThreadId(void) { return (unsigned)syscall(SYS_gettid); }
/* Times are in 100-ns units (FILETIME). Only the current thread's pseudo-handle is served. */
BOOL GetThreadTimes(HANDLE h, int64_t *created, int64_t *ended, int64_t *kernel, int64_t *user)
{
    struct timespec ts;
    struct rusage ru;
    if (h != PSEUDO_THREAD || clock_gettime(CLOCK_THREAD_CPUTIME_ID, &ts) != 0) { errno = 6; return 0; }
    int64_t total = (int64_t)ts.tv_sec * 10000000 + ts.tv_nsec / 100, k = 0;
    if (getrusage(RUSAGE_THREAD, &ru) == 0)       /* the split between kernel and user */
        k = (int64_t)ru.ru_stime.tv_sec * 10000000 + ru.ru_stime.tv_usec * 10;
    if (k > total) k = total;
    if (created) *created = 0;
    if (ended) *ended = 0;
    if (kernel) *kernel = k;
    if (user) *user = total - k;
    return 1;
}

/* ---- Memory: MEMORYSTATUSEX as SoloMemory/Cpu declare it (64 bytes), from /proc/meminfo.
 * The "page file" total is RAM + swap, as Windows' commit limit counts RAM + page file. ---- */
typedef struct {
    uint32_t length, load;
    uint64_t total_phys, avail_phys, total_page, avail_page, total_virtual, avail_virtual, avail_ext;
} MEMSTATUS;
BOOL GlobalMemoryStatusEx(MEMSTATUS *m)
{
    FILE *f = fopen("/proc/meminfo", "r");
    if (!m || !f) { if (f) fclose(f); errno = 87; return 0; }
    char key[64];
    unsigned long long kb, total = 0, avail = 0, free_ = 0, cached = 0, swap = 0, swap_free = 0;
    int have_avail = 0;
    while (fscanf(f, "%63s %llu%*[^\n]", key, &kb) == 2) {
        if (!strcmp(key, "MemTotal:")) total = kb;
        else if (!strcmp(key, "MemAvailable:")) { avail = kb; have_avail = 1; }
        else if (!strcmp(key, "MemFree:") || !strcmp(key, "Buffers:")) free_ += kb;
        else if (!strcmp(key, "Cached:")) cached = kb;
        else if (!strcmp(key, "SwapTotal:")) swap = kb;
        else if (!strcmp(key, "SwapFree:")) swap_free = kb;
    }
    fclose(f);
    if (!have_avail) avail = free_ + cached;
    if (!total) { errno = 87; return 0; }
    unsigned long long vm_pages = 0;
    if ((f = fopen("/proc/self/statm", "r"))) { if (fscanf(f, "%llu", &vm_pages) != 1) vm_pages = 0; fclose(f); }
    uint32_t length = m->length;
    memset(m, 0, sizeof *m);
    m->length = length;
    m->load = (uint32_t)(100 - avail * 100 / total);
    m->total_phys = total * 1024;
    m->avail_phys = avail * 1024;
    m->total_page = (total + swap) * 1024;
    m->avail_page = (avail + swap_free) * 1024;
    m->total_virtual = 0x7ffffffff000ULL;              /* the 47-bit user address space */
    m->avail_virtual = m->total_virtual - vm_pages * (uint64_t)sysconf(_SC_PAGESIZE);
    return 1;
}

/* ---- Processor cores: SYSTEM_LOGICAL_PROCESSOR_INFORMATION_EX, RelationProcessorCore entries
 * only (48 bytes each: relationship 0, size, Flags = 1 when the core runs more than one logical
 * processor, efficiency class 0, group count 1 at 30 and the group's mask at 32), from sysfs. ---- */
static int read_int(const char *path, int *v)
{
    FILE *f = fopen(path, "r");
    int ok = f && fscanf(f, "%d", v) == 1;
    if (f) fclose(f);
    return ok;
}
BOOL GetLogicalProcessorInformationEx(int relationship, void *buffer, unsigned *length)
{
    uint64_t mask[64];
    int pkg[64], core[64], n = 0;
    for (int cpu = 0; cpu < 64; cpu++) {
        char path[96];
        int p, c, i;
        snprintf(path, sizeof path, "/sys/devices/system/cpu/cpu%d/topology/physical_package_id", cpu);
        if (!read_int(path, &p)) continue;
        snprintf(path, sizeof path, "/sys/devices/system/cpu/cpu%d/topology/core_id", cpu);
        if (!read_int(path, &c)) continue;
        for (i = 0; i < n && (pkg[i] != p || core[i] != c); i++) {}
        if (i == n) { pkg[n] = p; core[n] = c; mask[n++] = 0; }
        mask[i] |= 1ULL << cpu;
    }
    unsigned need = (unsigned)n * 48;
    if (!length || !n) { errno = ERROR_NOT_SUPPORTED; return 0; }
    if (!buffer || *length < need) { *length = need; errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    memset(buffer, 0, need);
    for (int i = 0; i < n; i++) {
        unsigned char *e = (unsigned char *)buffer + i * 48;
        uint32_t size = 48;                              /* relationship 0: RelationProcessorCore */
        uint16_t groups = 1;
        memcpy(e + 4, &size, 4);
        e[8] = __builtin_popcountll(mask[i]) > 1;
        memcpy(e + 30, &groups, 2);
        memcpy(e + 32, &mask[i], 8);
    }
    *length = need;
    return 1;
}

/* ---- Processes: the Toolhelp32 snapshot, from /proc. PROCESSENTRY32W as Runner.cs declares
 * it (CharSet.Unicode: szExeFile is 260 UTF-16 units). The exe name is the image's file name,
 * with ".exe" added where it has none, the way Windows names images and the C# compares them. ---- */
typedef struct {
    uint32_t size, usage, pid;
    uintptr_t heap;
    uint32_t module, threads, parent;
    int32_t priority;
    uint32_t flags;
    WCHAR exe[260];
} PROCESSENTRY32W;
typedef struct { int pid, ppid, threads; char name[256]; } proc_t;
typedef struct snap { struct snap *next; int count, at; proc_t *procs; } snap_t;
static snap_t *snaps;                                  /* live snapshots, so CloseHandle knows them */
static pthread_mutex_t snaps_lock = PTHREAD_MUTEX_INITIALIZER;

static int read_proc(int pid, proc_t *p)
{
    char path[64], buf[1024], link[4096];
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t len = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[len] = 0;
    char *open = strchr(buf, '('), *close = strrchr(buf, ')'), state;
    if (!open || !close || close < open) return 0;
    if (sscanf(close + 2, "%c %d" " %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s" " %d",
               &state, &p->ppid, &p->threads) != 3 || state == 'Z' || state == 'X') return 0;
    p->pid = pid;
    snprintf(path, sizeof path, "/proc/%d/exe", pid);
    ssize_t n = readlink(path, link, sizeof link - 1);
    if (n > 0) {                                        /* the image file, not the 15-char comm */
        link[n] = 0;
        if (n > 10 && !strcmp(link + n - 10, " (deleted)")) link[n - 10] = 0;
        snprintf(p->name, sizeof p->name, "%.251s", strrchr(link, '/') ? strrchr(link, '/') + 1 : link);
    } else {
        *close = 0;
        snprintf(p->name, sizeof p->name, "%.251s", open + 1);
    }
    len = strlen(p->name);
    if (len < 4 || strcasecmp(p->name + len - 4, ".exe")) snprintf(p->name + len, sizeof p->name - len, ".exe");
    return 1;
}

HANDLE CreateToolhelp32Snapshot(unsigned flags, unsigned pid)
{
    DIR *d = opendir("/proc");
    snap_t *s = calloc(1, sizeof *s);
    struct dirent *e;
    int cap = 0;
    if (!d || !s) { if (d) closedir(d); free(s); errno = 8; return (HANDLE)-1; }
    while ((e = readdir(d))) {
        if (!isdigit((unsigned char)e->d_name[0])) continue;
        if (s->count == cap) {
            proc_t *more = realloc(s->procs, (cap = cap ? cap * 2 : 256) * sizeof *more);
            if (!more) break;
            s->procs = more;
        }
        if (read_proc(atoi(e->d_name), &s->procs[s->count])) s->count++;
    }
    closedir(d);
    pthread_mutex_lock(&snaps_lock);
    s->next = snaps;
    snaps = s;
    pthread_mutex_unlock(&snaps_lock);
    return s;
}

static BOOL next_process(HANDLE h, PROCESSENTRY32W *e, int first)
{
    snap_t *s = h;
    if (!e || e->size < sizeof *e) { errno = 24; return 0; }      /* ERROR_BAD_LENGTH */
    if (first) s->at = 0;
    if (s->at >= s->count) { errno = 18; return 0; }              /* ERROR_NO_MORE_FILES */
    proc_t *p = &s->procs[s->at++];
    uint32_t size = e->size;
    memset(e, 0, sizeof *e);
    e->size = size;
    e->pid = (uint32_t)p->pid;
    e->parent = (uint32_t)p->ppid;
    e->threads = (uint32_t)p->threads;
    e->priority = 8;                                              /* NORMAL_PRIORITY_CLASS base */
    /* UTF-8 to UTF-16, at most 259 units and a terminator */
    const unsigned char *u = (const unsigned char *)p->name;
    int o = 0;
    while (*u && o < 258) {
        uint32_t c = *u++;
        int more = c >= 0xf0 ? 3 : c >= 0xe0 ? 2 : c >= 0xc0 ? 1 : 0;
        c &= more ? 0x3f >> more : 0x7f;
        while (more-- && (*u & 0xc0) == 0x80) c = c << 6 | (*u++ & 0x3f);
        if (c >= 0x10000) { e->exe[o++] = (WCHAR)(0xd800 + ((c - 0x10000) >> 10)); c = 0xdc00 + (c & 0x3ff); }
        e->exe[o++] = (WCHAR)c;
    }
    e->exe[o] = 0;
    return 1;
}
static int is_snapshot(HANDLE h)
{
    for (snap_t *s = snaps; s; s = s->next) if (s == h) return 1;
    return 0;
}
BOOL Process32FirstW(HANDLE h, PROCESSENTRY32W *e)
{
    pthread_mutex_lock(&snaps_lock);
    BOOL ok = is_snapshot(h) ? next_process(h, e, 1) : (errno = 6, 0);
    pthread_mutex_unlock(&snaps_lock);
    return ok;
}
BOOL Process32NextW(HANDLE h, PROCESSENTRY32W *e)
{
    pthread_mutex_lock(&snaps_lock);
    BOOL ok = is_snapshot(h) ? next_process(h, e, 0) : (errno = 6, 0);
    pthread_mutex_unlock(&snaps_lock);
    return ok;
}
/* Closes a snapshot; any other handle (none is handed out that needs closing) is left alone. */
BOOL CloseHandle(HANDLE h)
{
    pthread_mutex_lock(&snaps_lock);
    snap_t **at = &snaps;
    while (*at && *at != h) at = &(*at)->next;
    snap_t *s = *at;
    if (s) *at = s->next;
    pthread_mutex_unlock(&snaps_lock);
    if (!s) { errno = 6; return 0; }                                /* ERROR_INVALID_HANDLE */
    free(s->procs);
    free(s);
    return 1;
}
