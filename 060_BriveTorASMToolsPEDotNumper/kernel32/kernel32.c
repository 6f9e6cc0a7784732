/* Stand-in for kernel32.dll's SetErrorMode, which pedotnumper calls first thing. Built by
   pedotnumper.csproj off Windows and mapped in App.config (Mono's dllmap). There are no error
   dialogs to turn off here, so the mode is only kept: each call stores it and returns the last. */
static unsigned int error_mode;

unsigned int SetErrorMode(unsigned int mode)
{
    unsigned int previous = error_mode;
    error_mode = mode;
    return previous;
}
