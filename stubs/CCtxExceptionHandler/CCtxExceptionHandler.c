/* Stand-in for the native crash-handler DLL (CCtxExceptionHandler.dll / CCtxExceptionHandler64.dll), which
   this host lacks. Built by CCtxExceptionHandler.csproj under both file names (shared objects, loaded
   through the kernel32 stand-in). It keeps only whether the handler is on: no dumps are written here. */
static int enabled;

/* 1 when the handler is switched on; 0 when it was already on. */
int EnableExceptionHandler(int enableFirstChanceException)
{
    if (enabled)
        return 0;
    enabled = 1;
    return 1;
}

/* No dump can be made here: 0, the failure result. */
int CreateDump(int createInProcess) { return 0; }

void DisableExceptionHandler(void) { enabled = 0; }
