/* Stand-in for LoadLibrary, GetProcAddress, SetErrorMode and GetCurrentThreadId of kernel32.dll, which this
   host lacks: the first two do the same work with dlopen and dlsym; there are no error dialogs to turn off here,
   so SetErrorMode only keeps the mode (each call stores it and returns the last); GetCurrentThreadId is the
   calling thread's id from the kernel.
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

unsigned int GetCurrentThreadId(void) { return (unsigned int)syscall(SYS_gettid); }
