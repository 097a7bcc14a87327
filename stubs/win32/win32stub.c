/* Stand-in for the Windows API functions that TeltaRio imports (kernel32, user32, advapi32,
 * dwmapi, wtsapi32, userenv, sas, shell32), used only under Mono where Windows is absent;
 * dllmap.config points those DLLs here. Each gives the plain answer that lets its caller go on:
 * the start's DLL-search calls succeed, the keyboard hook gets a handle, the clipboard is empty
 * and has no owner, the wallpaper is empty and set, the input desktop is "Default" (a signed-in,
 * unlocked PC), the Desktop folder is where Mono puts it, no console user has a token, and file,
 * process and token opens fail as "not supported", which every caller handles. Nothing here
 * touches the system: no process starts, no input is injected or blocked, the PC is not locked.
 * Mono takes errno as the Win32 last error of a call with SetLastError. gdi32 (DeleteObject)
 * and msvcrt (memcmp) stay with Mono's own map; DeleteObject is reached only after
 * GetIconInfo succeeds, which it never does here. */
#include <dlfcn.h>
#include <errno.h>
#include <iconv.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int32_t BOOL;
typedef void *HANDLE;
typedef uint16_t WCHAR;

#define TRUE 1
#define FALSE 0
#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_CALL_NOT_IMPLEMENTED 120
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_TOKEN 1008
#define S_OK 0
#define E_INVALIDARG ((int32_t)0x80070057)
#define E_OUTOFMEMORY ((int32_t)0x8007000E)

static char module, dll_dir, library, hook, desktop;   /* their addresses serve as handles */

static BOOL fail(int err) { errno = err; return FALSE; }

/* ---------- kernel32 ---------- */

BOOL SetDefaultDllDirectories(uint32_t flags) { return TRUE; }
HANDLE AddDllDirectory(const WCHAR *path) { return &dll_dir; }
HANDLE LoadLibraryExW(const WCHAR *path, HANDLE file, uint32_t flags) { return &library; }

HANDLE CreateFileW(const WCHAR *name, uint32_t access, uint32_t share, void *sa,
                   uint32_t disposition, uint32_t flags, HANDLE tmpl)
{
    errno = ERROR_CALL_NOT_IMPLEMENTED;
    return INVALID_HANDLE_VALUE;
}

/* No handle from CreateFileW ever reaches these. */
uint32_t GetFinalPathNameByHandleW(HANDLE h, WCHAR *buf, uint32_t len, uint32_t flags)
{ return fail(ERROR_INVALID_HANDLE); }
BOOL GetFileInformationByHandle(HANDLE h, void *info) { return fail(ERROR_INVALID_HANDLE); }
BOOL WriteFile(HANDLE h, const void *buf, int32_t len, int32_t *written, void *overlapped)
{ *written = 0; return fail(ERROR_INVALID_HANDLE); }
BOOL SetFileInformationByHandle(HANDLE h, int32_t cls, uint8_t *info, int32_t size)
{ return fail(ERROR_INVALID_HANDLE); }

/* There are no short names: the long form is the path itself. */
uint32_t GetLongPathNameW(const WCHAR *path, WCHAR *buf, uint32_t len)
{
    uint32_t n = 0;
    while (path[n]) n++;
    if (n >= len) return n + 1;
    for (uint32_t i = 0; i <= n; i++) buf[i] = path[i];
    return n;
}

/* The clipboard never hands out a memory handle. */
HANDLE GlobalLock(HANDLE h) { fail(ERROR_INVALID_HANDLE); return NULL; }
BOOL GlobalUnlock(HANDLE h) { return fail(ERROR_INVALID_HANDLE); }
size_t GlobalSize(HANDLE h) { return fail(ERROR_INVALID_HANDLE); }

/* The standard handles are Mono's own: Mono registers each in its handle table the first time
 * System.IO.MonoIO is asked for it, so this asks the runtime the same way (the library runs
 * inside the mono process, whose embedding functions dlsym finds). */
static HANDLE mono_std(const char *getter)
{
    void *(*corlib)(void) = dlsym(RTLD_DEFAULT, "mono_get_corlib");
    void *(*cls)(void *, const char *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_from_name");
    void *(*meth)(void *, const char *, int) = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
    void *(*invoke)(void *, void *, void **, void **) = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    void *(*unbox)(void *) = dlsym(RTLD_DEFAULT, "mono_object_unbox");
    if (!corlib || !cls || !meth || !invoke || !unbox) return INVALID_HANDLE_VALUE;
    void *k = cls(corlib(), "System.IO", "MonoIO");
    void *m = k ? meth(k, getter, 0) : NULL;
    void *o = m ? invoke(m, NULL, NULL, NULL) : NULL;
    return o ? *(HANDLE *)unbox(o) : INVALID_HANDLE_VALUE;
}

HANDLE GetStdHandle(int32_t which)
{
    if (which == -10) return mono_std("get_ConsoleInput");
    if (which == -11) return mono_std("get_ConsoleOutput");
    if (which == -12) return mono_std("get_ConsoleError");
    return INVALID_HANDLE_VALUE;
}

HANDLE GetModuleHandle(const WCHAR *name) { return &module; }
BOOL AttachConsole(int32_t pid) { return TRUE; }   /* the terminal is already the console */
int32_t WTSGetActiveConsoleSessionId(void) { return -1; }   /* no session at the console */
BOOL CloseHandle(HANDLE h) { return TRUE; }
uint32_t WaitForSingleObject(HANDLE h, uint32_t ms) { return 0; }   /* WAIT_OBJECT_0 */

/* Milliseconds since this machine started. */
uint64_t GetTickCount64(void)
{
    struct timespec t;
    clock_gettime(CLOCK_BOOTTIME, &t);
    return (uint64_t)t.tv_sec * 1000 + (uint64_t)t.tv_nsec / 1000000;
}

/* Processes: the own pseudo-handle as on Windows; no other process is opened or started. */
HANDLE GetCurrentProcess(void) { return INVALID_HANDLE_VALUE; }
HANDLE OpenProcess(int32_t access, BOOL inherit, uint32_t pid)
{ errno = ERROR_CALL_NOT_IMPLEMENTED; return NULL; }
BOOL QueryFullProcessImageNameW(HANDLE h, int32_t flags, WCHAR *name, int32_t *size)
{ return fail(ERROR_INVALID_HANDLE); }
BOOL GetNamedPipeServerProcessId(HANDLE pipe, uint32_t *pid)
{ *pid = 0; return fail(ERROR_CALL_NOT_IMPLEMENTED); }
BOOL CreateProcessW(const WCHAR *app, WCHAR *cmd, void *pa, void *ta, BOOL inherit, uint32_t flags,
                    void *env, const WCHAR *dir, void *si, void *pi)
{ return fail(ERROR_CALL_NOT_IMPLEMENTED); }
/* No process handle ever reaches these. */
BOOL GetExitCodeProcess(HANDLE h, int32_t *code) { *code = 0; return fail(ERROR_INVALID_HANDLE); }
BOOL TerminateProcess(HANDLE h, int32_t code) { return fail(ERROR_INVALID_HANDLE); }

/* ---------- user32 ---------- */

BOOL AddClipboardFormatListener(HANDLE hwnd) { return TRUE; }
BOOL RemoveClipboardFormatListener(HANDLE hwnd) { return TRUE; }
BOOL OpenClipboard(HANDLE owner) { return TRUE; }
BOOL CloseClipboard(void) { return TRUE; }
BOOL IsClipboardFormatAvailable(uint32_t fmt) { return FALSE; }
HANDLE GetClipboardData(uint32_t fmt) { errno = 0; return NULL; }
uint32_t GetClipboardSequenceNumber(void) { return 1; }   /* it never changes */
HANDLE GetClipboardOwner(void) { return NULL; }
uint32_t GetWindowThreadProcessId(HANDLE hwnd, uint32_t *pid) { *pid = 0; return 0; }

/* No cursor information: the host sends no cursor shape and draws none. */
HANDLE LoadCursor(HANDLE inst, int32_t id) { return NULL; }
BOOL GetCursorInfo(void *ci) { return FALSE; }
BOOL DrawIconEx(HANDLE hdc, int32_t x, int32_t y, HANDLE icon, int32_t cx, int32_t cy,
                int32_t step, HANDLE brush, int32_t flags) { return FALSE; }
BOOL GetIconInfo(HANDLE icon, void *info) { return FALSE; }

/* The keyboard hook is installed and never called. */
HANDLE SetWindowsHookEx(int32_t id, void *fn, HANDLE mod, uint32_t thread) { return &hook; }
BOOL UnhookWindowsHookEx(HANDLE h) { return TRUE; }
intptr_t CallNextHookEx(HANDLE h, int32_t code, intptr_t wparam, intptr_t lparam) { return 0; }
HANDLE GetForegroundWindow(void) { return NULL; }
BOOL AllowSetForegroundWindow(int32_t pid) { return TRUE; }

/* SPI_GETDESKWALLPAPER (0x73) gives an empty path; setting one succeeds. */
BOOL SystemParametersInfo(uint32_t action, uint32_t size, void *param, uint32_t flags)
{
    if (action == 0x73 && param && size > 0) ((WCHAR *)param)[0] = 0;
    return TRUE;
}

/* The input desktop is "Default": someone is signed in and the PC is not locked. */
HANDLE OpenInputDesktop(uint32_t flags, BOOL inherit, uint32_t access) { return &desktop; }
BOOL CloseDesktop(HANDLE h) { return TRUE; }
BOOL GetUserObjectInformation(HANDLE h, int32_t index, WCHAR *info, int32_t len, int32_t *needed)
{
    static const char name[] = "Default";
    *needed = (int32_t)sizeof name * 2;
    if (h != &desktop || index != 2) return fail(ERROR_INVALID_PARAMETER);   /* UOI_NAME only */
    if (len < *needed) return fail(ERROR_INSUFFICIENT_BUFFER);
    for (size_t i = 0; i < sizeof name; i++) info[i] = (WCHAR)name[i];
    return TRUE;
}

/* No input reaches this machine, none is blocked, and the PC is not locked. */
uint32_t SendInput(uint32_t n, void *inputs, int32_t size) { errno = ERROR_CALL_NOT_IMPLEMENTED; return 0; }
BOOL BlockInput(BOOL block) { return fail(ERROR_CALL_NOT_IMPLEMENTED); }
BOOL LockWorkStation(void) { return fail(ERROR_CALL_NOT_IMPLEMENTED); }

BOOL SetWindowPos(HANDLE hwnd, HANDLE after, int32_t x, int32_t y, int32_t cx, int32_t cy,
                  uint32_t flags) { return TRUE; }
BOOL RedrawWindow(HANDLE hwnd, const void *rect, HANDLE rgn, uint32_t flags) { return TRUE; }

/* ---------- advapi32 ---------- */

BOOL GetKernelObjectSecurity(HANDLE h, uint32_t info, void *sd, uint32_t len, uint32_t *needed)
{ *needed = 0; return fail(ERROR_INVALID_HANDLE); }
uint32_t SetSecurityInfo(HANDLE h, int32_t type, uint32_t info, void *owner, void *group,
                         void *dacl, void *sacl) { return ERROR_INVALID_HANDLE; }
BOOL CreateProcessAsUser(HANDLE token, const WCHAR *app, const WCHAR *cmd, void *pa, void *ta,
                         BOOL inherit, uint32_t flags, void *env, const WCHAR *dir, void *si,
                         void *pi) { return fail(ERROR_INVALID_HANDLE); }
BOOL OpenProcessToken(HANDLE h, int32_t access, HANDLE *token)
{ *token = NULL; return fail(ERROR_CALL_NOT_IMPLEMENTED); }
/* No token ever reaches these. */
BOOL SetKernelObjectSecurity(HANDLE h, int32_t info, const void *sd) { return fail(ERROR_INVALID_HANDLE); }
BOOL DuplicateTokenEx(HANDLE token, int32_t access, void *sa, int32_t level, int32_t type, HANDLE *dup)
{ *dup = NULL; return fail(ERROR_INVALID_HANDLE); }
BOOL SetTokenInformation(HANDLE token, int32_t cls, const uint32_t *value, int32_t len)
{ return fail(ERROR_INVALID_HANDLE); }
BOOL CreateProcessAsUserW(HANDLE token, const WCHAR *app, WCHAR *cmd, void *pa, void *ta, BOOL inherit,
                          int32_t flags, void *env, const WCHAR *dir, void *si, void *pi)
{ return fail(ERROR_INVALID_HANDLE); }

/* ---------- dwmapi, wtsapi32, userenv, sas, shell32 ---------- */

int32_t DwmSetWindowAttribute(HANDLE hwnd, int32_t attr, const int32_t *value, int32_t size)
{ return 0; }   /* S_OK */

BOOL WTSQueryUserToken(int32_t session, HANDLE *token)   /* nobody at the console */
{ *token = NULL; return fail(ERROR_NO_TOKEN); }

BOOL CreateEnvironmentBlock(void **env, HANDLE token, BOOL inherit)
{ *env = NULL; return fail(ERROR_INVALID_HANDLE); }
BOOL DestroyEnvironmentBlock(void *env) { return TRUE; }

void SendSAS(BOOL asUser) { }

/* FOLDERID_Desktop, in the byte order of a Guid. The Desktop is Mono's own SpecialFolder.Desktop
 * ($XDG_DESKTOP_DIR, else $HOME/Desktop), in UTF-16 from malloc, which Mono's FreeCoTaskMem
 * frees. The token is ignored: it is always this user's. */
static const uint8_t folder_desktop[16] =
    { 0x3a, 0xcc, 0xbf, 0xb4, 0x2c, 0xdb, 0x4c, 0x42, 0xb0, 0x29, 0x7f, 0xe9, 0x9a, 0x87, 0xc6, 0x41 };

int32_t SHGetKnownFolderPath(const uint8_t *id, uint32_t flags, HANDLE token, WCHAR **path)
{
    char dir[4096];
    const char *xdg = getenv("XDG_DESKTOP_DIR"), *home = getenv("HOME");
    *path = NULL;
    if (memcmp(id, folder_desktop, sizeof folder_desktop) != 0) return E_INVALIDARG;
    if (xdg && *xdg) snprintf(dir, sizeof dir, "%s", xdg);
    else snprintf(dir, sizeof dir, "%s/Desktop", home ? home : "");
    /* A UTF-8 byte never gives more than one UTF-16 unit. */
    char *in = dir, *out;
    size_t inLeft = strlen(dir), outLeft = inLeft * 2;
    WCHAR *w = calloc(inLeft + 1, sizeof(WCHAR));
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    if (!w || cd == (iconv_t)-1) { free(w); if (cd != (iconv_t)-1) iconv_close(cd); return E_OUTOFMEMORY; }
    out = (char *)w;
    size_t r = iconv(cd, &in, &inLeft, &out, &outLeft);
    iconv_close(cd);
    if (r == (size_t)-1) { free(w); return E_INVALIDARG; }
    *path = w;
    return S_OK;
}
