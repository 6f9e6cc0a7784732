/* Stand-in for LoadLibrary and GetProcAddress of kernel32.dll, which this host lacks: the same work done
   with dlopen and dlsym. Built by kernel32.csproj into libkernel32.so; a program maps "Kernel32.dll" to it
   with a Mono dllmap in its .config. */
#include <dlfcn.h>

void *LoadLibrary(const char *file) { return dlopen(file, RTLD_NOW); }

void *GetProcAddress(void *module, const char *name) { return dlsym(module, name); }
