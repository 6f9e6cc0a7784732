/* Stand-in for the window lookup and hot key calls of user32.dll, which this host lacks. Built by
   user32.csproj into libuser32.so; a program maps "user32"/"user32.dll" to it with a Mono dllmap in its
   .config.
   - FindWindow/FindWindowEx: the notification area is the Windows shell's (Shell_TrayWnd > TrayNotifyWnd >
     SysPager > ToolbarWindow32). Here Mono's NotifyIcon puts the icon into the X session itself, so the
     shell's chain is answered as present, each class with its own handle; any other class is not found (0).
   - RegisterHotKey/UnregisterHotKey: keep a table of (window, id, modifiers, key); a combination already
     held by another id is refused, as Windows does. No key press reaches the program here (no WM_HOTKEY).
   - The seamless host agent's window ("Seamless Host Agent - user mode support") is there when the environment
     variable SEAMLESS_HOST_LOG names its record: SendMessageTimeout appends each WM_COPYDATA it gets there as
     "WM_COPYDATA <dwData> pid <Pid> len <Len> <AppUserModelId>" (the UniversalAppInfo that 055 sends). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

#define SEAMLESS_HWND 0x200

static const char *shell[] = { "Shell_TrayWnd", "TrayNotifyWnd", "SysPager", "ToolbarWindow32" };

static intptr_t find(intptr_t parent, const char *cls)
{
    int i;
    if (cls == 0)
        return 0;
    for (i = 0; i < 4; i++)
        if (strcmp(cls, shell[i]) == 0)
            return (i == 0 && parent == 0) || (i > 0 && parent == 0x100 + i - 1) ? 0x100 + i : 0;
    return 0;
}

intptr_t FindWindow(const char *cls, const char *name)
{
    if (cls && strcmp(cls, "Seamless Host Agent - user mode support") == 0)
        return getenv("SEAMLESS_HOST_LOG") ? SEAMLESS_HWND : 0;
    return find(0, cls);
}

#define WM_COPYDATA 0x4a
typedef struct { intptr_t dwData; int32_t cbData; void *lpData; } COPYDATASTRUCT;

intptr_t SendMessageTimeout(intptr_t hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam, uint32_t flags,
                            uint32_t timeout, uintptr_t *result)
{
    const char *log = getenv("SEAMLESS_HOST_LOG");
    const COPYDATASTRUCT *cd = (const COPYDATASTRUCT *)lparam;
    const unsigned char *info;
    FILE *f;
    int i, wide;
    *result = 0;
    if (hwnd != SEAMLESS_HWND || !log)
        return 0;
    if (msg == WM_COPYDATA && cd && cd->cbData >= 8 && (f = fopen(log, "a"))) {
        /* Pid and Len, then the id in 255 characters: UTF-16 or, as Mono marshals CharSet.Auto here, bytes. */
        info = cd->lpData;
        wide = cd->cbData >= 8 + 255 * 2;
        fprintf(f, "WM_COPYDATA 0x%lx pid %d len %d ", (long)cd->dwData, *(const int32_t *)info, *(const int32_t *)(info + 4));
        for (i = 8; i + wide < cd->cbData && info[i]; i += 1 + wide)
            fputc(info[i], f);
        fputc('\n', f);
        fclose(f);
    }
    return 1;
}

intptr_t FindWindowEx(intptr_t parent, intptr_t after, const char *cls, const char *name)
{
    return after ? 0 : find(parent, cls);
}

#define MAXKEYS 64
static struct { intptr_t hwnd; int id; unsigned mods, vk; } keys[MAXKEYS];
static int nkeys;

int RegisterHotKey(intptr_t hwnd, int id, unsigned mods, unsigned vk)
{
    int i;
    for (i = 0; i < nkeys; i++)
        if (keys[i].mods == mods && keys[i].vk == vk && !(keys[i].hwnd == hwnd && keys[i].id == id))
            return 0;
    if (nkeys == MAXKEYS)
        return 0;
    keys[nkeys].hwnd = hwnd; keys[nkeys].id = id; keys[nkeys].mods = mods; keys[nkeys].vk = vk;
    nkeys++;
    return 1;
}

int UnregisterHotKey(intptr_t hwnd, int id)
{
    int i;
    for (i = 0; i < nkeys; i++)
        if (keys[i].hwnd == hwnd && keys[i].id == id) {
            keys[i] = keys[--nkeys];
            return 1;
        }
    return 0;
}

/* EnumDesktopWindows: this host has no Windows desktop, so there is no top-level window to hand to the callback;
   the enumeration itself succeeds. */
int EnumDesktopWindows(intptr_t desktop, int (*callback)(intptr_t, intptr_t), intptr_t lparam) { return 1; }

/* The window calls that 019 makes on a window it was handed (to close it, or for its icon): no window is there on
   this host (see EnumDesktopWindows), so each handle is invalid and the calls fail as Windows fails them for an
   invalid handle (ERROR_INVALID_WINDOW_HANDLE, through errno, which Mono reads as the last error). */
#include <errno.h>
#define ERROR_INVALID_WINDOW_HANDLE 1400

int IsHungAppWindow(intptr_t hwnd) { return 0; }
intptr_t HungWindowFromGhostWindow(intptr_t hwnd) { return 0; }
intptr_t GhostWindowFromHungWindow(intptr_t hwnd) { return 0; }
unsigned GetWindowThreadProcessId(intptr_t hwnd, unsigned *pid) { errno = ERROR_INVALID_WINDOW_HANDLE; return 0; }
int GetClassName(intptr_t hwnd, char *name, int size) { errno = ERROR_INVALID_WINDOW_HANDLE; return 0; }
int PostMessage(intptr_t hwnd, unsigned msg, uintptr_t wparam, intptr_t lparam) { errno = ERROR_INVALID_WINDOW_HANDLE; return 0; }
intptr_t SendMessage(intptr_t hwnd, int msg, intptr_t wparam, intptr_t lparam) { errno = ERROR_INVALID_WINDOW_HANDLE; return 0; }
intptr_t GetClassLongPtr(intptr_t hwnd, int index) { errno = ERROR_INVALID_WINDOW_HANDLE; return 0; }
int DestroyIcon(intptr_t icon) { return 0; }
