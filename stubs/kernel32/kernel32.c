/* Stand-in for LoadLibrary, GetProcAddress and SetErrorMode of kernel32.dll, which this host lacks: the first
   two do the same work with dlopen and dlsym; there are no error dialogs to turn off here, so SetErrorMode
   only keeps the mode (each call stores it and returns the last).
   Built by kernel32.csproj into libkernel32.so; a program maps "Kernel32.dll" to it
   with a Mono dllmap in its .config. */
#include <dlfcn.h>

void *LoadLibrary(const char *file) { return dlopen(file, RTLD_NOW); }

void *GetProcAddress(void *module, const char *name) { return dlsym(module, name); }

static unsigned int error_mode;

unsigned int SetErrorMode(unsigned int mode)
{
    unsigned int previous = error_mode;
    error_mode = mode;
    return previous;
}
