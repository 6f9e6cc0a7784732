/* Stand-in for the window lookup and hot key calls of user32.dll, which this host lacks. Built by
   user32.csproj into libuser32.so; a program maps "user32"/"user32.dll" to it with a Mono dllmap in its
   .config.
   - FindWindow/FindWindowEx: the notification area is the Windows shell's (Shell_TrayWnd > TrayNotifyWnd >
     SysPager > ToolbarWindow32). Here Mono's NotifyIcon puts the icon into the X session itself, so the
     shell's chain is answered as present, each class with its own handle; any other class is not found (0).
   - RegisterHotKey/UnregisterHotKey: keep a table of (window, id, modifiers, key); a combination already
     held by another id is refused, as Windows does. No key press reaches the program here (no WM_HOTKEY). */
#include <string.h>
#include <stdint.h>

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

intptr_t FindWindow(const char *cls, const char *name) { return find(0, cls); }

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
