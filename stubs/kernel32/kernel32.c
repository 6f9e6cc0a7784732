/* Stand-in for LoadLibrary, GetProcAddress, SetErrorMode, GetCurrentThreadId, GetVersionEx, GetNativeSystemInfo and
   GetConsoleProcessList of kernel32.dll, which this host lacks: the first two do the same work with dlopen and dlsym; there are no error
   dialogs to turn off here, so SetErrorMode only keeps the mode (each call stores it and returns the last);
   GetCurrentThreadId is the calling thread's id from the kernel.
   Built by kernel32.csproj into libkernel32.so; a program maps "Kernel32.dll" to it
   with a Mono dllmap in its .config. */
#include <dlfcn.h>
#include <sys/syscall.h>
#include <unistd.h>

void *LoadLibrary(const char *file) { return dlopen(file, RTLD_NOW); }

void *GetProcAddress(void *module, const char *name) { return dlsym(module, name); }

static unsigned int error_mode;

unsigned int SetErrorMode(unsigned int mode)
{
    unsigned int previous = error_mode;
    error_mode = mode;
    return previous;
}

/* GlobalMemoryStatusEx: the physical memory and the commit limit (memory and swap) of /proc/meminfo; available
   memory is the kernel's MemAvailable. The process's virtual address space is not measured (left 0). */
#include <stdio.h>
#include <string.h>

typedef struct {
    unsigned int dwLength, dwMemoryLoad;
    unsigned long long ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
        ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

int GlobalMemoryStatusEx(MEMORYSTATUSEX *status)
{
    char line[256];
    unsigned long long kb, total = 0, available = 0, swap = 0, swap_free = 0;
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f)
        return 0;
    while (fgets(line, sizeof line, f)) {
        char key[64];
        if (sscanf(line, "%63[^:]: %llu", key, &kb) != 2)
            continue;
        if (!strcmp(key, "MemTotal")) total = kb * 1024;
        else if (!strcmp(key, "MemAvailable")) available = kb * 1024;
        else if (!strcmp(key, "SwapTotal")) swap = kb * 1024;
        else if (!strcmp(key, "SwapFree")) swap_free = kb * 1024;
    }
    fclose(f);
    if (!total)
        return 0;
    status->ullTotalPhys = total;
    status->ullAvailPhys = available;
    status->dwMemoryLoad = (unsigned int)((total - available) * 100 / total);
    status->ullTotalPageFile = total + swap;
    status->ullAvailPageFile = available + swap_free;
    status->ullTotalVirtual = status->ullAvailVirtual = status->ullAvailExtendedVirtual = 0;
    return 1;
}

/* GetVersionEx: this host is no Windows NT, so there is no version record to give; the call fails (returns FALSE)
   and callers take their "version unknown" path. */
int GetVersionEx(void *version_info) { return 0; }

/* GetNativeSystemInfo: only the processor architecture is filled in, from the machine's own (uname):
   PROCESSOR_ARCHITECTURE_AMD64 (9), _ARM64 (12), _INTEL (0), else _UNKNOWN (0xffff). */
#include <string.h>
#include <sys/utsname.h>

void GetNativeSystemInfo(unsigned short *system_info)
{
    struct utsname name;
    uname(&name);
    system_info[0] = strcmp(name.machine, "x86_64") == 0 ? 9
                   : strcmp(name.machine, "aarch64") == 0 ? 12
                   : (name.machine[0] == 'i' && strstr(name.machine, "86")) ? 0 : 0xffff;
}

unsigned int GetCurrentThreadId(void) { return (unsigned int)syscall(SYS_gettid); }

/* GetConsoleProcessList: this host has no console sessions to share, so the list is this process alone, as the call
   gives for a process attached to a console of its own: its id is stored when there is room, and the count is 1. */
unsigned int GetConsoleProcessList(unsigned int *process_list, unsigned int process_count)
{
    if (process_count >= 1)
        process_list[0] = (unsigned int)getpid();
    return 1;
}
