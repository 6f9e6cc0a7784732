using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using GfxStatusIndicator.CdfModules;

namespace GfxStatusIndicator
{
    /*************************************************************************
    * CCtxExceptionHandlerLibrary
    *
    * Wrapper class for CCtxExceptionHandlerLibrary.
    *************************************************************************/
    public class CCtxExceptionHandlerLibrary : CGalretiaExceptionHandlerInterface
    {
        /// <summary>
        /// The key is read from HKEY_LOCAL_MACHINE, so the DLL location is set per machine rather
        /// than per user.
        /// </summary>
        private const string EXCEPTION_HANDLER_NODE = "SOFTWARE\\Obrotro\\CtxExceptionHandler";

        private EnableExceptionHandlerDelegate fnEnableExceptionHandlerDelegate;
        private CreateDumpDelegate fnCreateDumpDelegate;
        private DisableExceptionHandlerDelegate fnDisableExceptionHandlerDelegate;

        //See https://msdn.microsoft.com/en-us/library/windows/desktop/ms684175(v=vs.85).aspx
        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        /*************************************************************************
        * CCtxExceptionHandlerLibrary
        *
        * Creates an instance of the CCtxExceptionHandlerLibrary wrapper class
        *************************************************************************/
        public CCtxExceptionHandlerLibrary()
        {
            // Every failure path below returns early and leaves all three delegates null, so a
            // later call to any of the public methods then throws NullReferenceException.
            int lastError = 0;
            IntPtr hModule = IntPtr.Zero;
            FileInfo fullPath = GetExceptionHandlerDllFullPath();
            if (fullPath != null)
            {
                // The module handle is never freed, so the DLL stays loaded for the life of the
                // process and the function pointers taken from it stay valid.
                hModule = LoadLibrary(fullPath.FullName);
                if (hModule == IntPtr.Zero)
                {
                    // GetLastWin32Error is only meaningful here because the import sets
                    // SetLastError = true; it must be read before any other interop call
                    // overwrites it.
                    lastError = Marshal.GetLastWin32Error();
                    GfxStatusIndicatorTracer.Cdf.TraceErr("LoadLibrary failed with last error: {0}", lastError);
                    return;
                }
            }
            else
            {
                return;
            }

            // All three exports must be found before any delegate is created, so the wrapper never
            // ends up half bound.
            IntPtr enableExceptionHandlerFunc = GetProcAddress(hModule, "EnableExceptionHandler");
            if (enableExceptionHandlerFunc == IntPtr.Zero)
            {
                lastError = Marshal.GetLastWin32Error();
                GfxStatusIndicatorTracer.Cdf.TraceErr("GetProcAddress failed with last error: {0}", lastError);
                return;
            }
            IntPtr createDumpFunc = GetProcAddress(hModule, "CreateDump");
            if (createDumpFunc == IntPtr.Zero)
            {
                lastError = Marshal.GetLastWin32Error();
                GfxStatusIndicatorTracer.Cdf.TraceErr("GetProcAddress failed with last error: {0}", lastError);
                return;
            }
            IntPtr disableExceptionHandlerFunc = GetProcAddress(hModule, "DisableExceptionHandler");
            if (disableExceptionHandlerFunc == IntPtr.Zero)
            {
                lastError = Marshal.GetLastWin32Error();
                GfxStatusIndicatorTracer.Cdf.TraceErr("GetProcAddress failed with last error: {0}", lastError);
                return;
            }

            // The delegate types must match the native export signatures exactly, or calls through
            // them will corrupt the stack.
            fnEnableExceptionHandlerDelegate = Marshal.GetDelegateForFunctionPointer(enableExceptionHandlerFunc, typeof(EnableExceptionHandlerDelegate)) as EnableExceptionHandlerDelegate;
            fnCreateDumpDelegate = Marshal.GetDelegateForFunctionPointer(createDumpFunc, typeof(CreateDumpDelegate)) as CreateDumpDelegate;
            fnDisableExceptionHandlerDelegate = Marshal.GetDelegateForFunctionPointer(disableExceptionHandlerFunc, typeof(DisableExceptionHandlerDelegate)) as DisableExceptionHandlerDelegate;

            // The handler is switched on as soon as binding succeeds, with first-chance C++
            // exception dumps enabled.
            EnableExceptionHandler(true);
        }

        /*************************************************************************
        * EnableExceptionHandler
        *
        * @param   enableFirstChanceException   indicates whether or not to enable
        *                                       generating crash dump files when
        *                                       C++ exceptions are thrown
        *
        * @returns true if the exception handler has been enabled; false if the exception handler has been
        *          previously initialized, or if initialization failed.
        *
        * Enables the exception handler and optionally enables handling of C++ exceptions.
        *************************************************************************/
        public bool EnableExceptionHandler(bool enableFirstChanceException)
        {           
            // This throws if the constructor could not load the library, because the delegate is
            // then null.
            return fnEnableExceptionHandlerDelegate(enableFirstChanceException);
        }


        /*************************************************************************
        * CreateDump
        *
        * @param   createInProcess     false indicates creation of a dump in a new process;
        *                              true indicates creation of a dump in the current process.
        *
        * @returns true on successful execution; false on error
        *
        * Creates a process dump and updates the crash.log file. Because of limitations with
        * the Windows MiniDumpWriteDump API, it is recommended to use the out of process dump creation.
        *************************************************************************/
        public bool CreateDump(bool createInProcess)
        {        
            return fnCreateDumpDelegate(createInProcess);
        }

        /*************************************************************************
        * DisableExceptionHandler
        *
        * Disables use of the exception handler and releases allocated resources.
        *************************************************************************/
        public void DisableExceptionHandler()
        {            
            fnDisableExceptionHandlerDelegate();
        }

        /*************************************************************************
        * GetExceptionHandlerDllFullPath
        *
        * @returns the exception handler dll corresponding to the current architecture,
        *          or null if the exception handler node does not exist in the registry,
        *          or no exception handler dlls exist in the path specified in the registry.
        *
        * Dynamically determines (and returns) location of the Exception handler dll corresponding
        * to the current architecture.
        *************************************************************************/
        public static FileInfo GetExceptionHandlerDllFullPath()
        {
            FileInfo fullPath = null;

            // Registry.GetValue returns null when the key or the value is missing, and that case
            // falls through to return null.
            object path = Registry.GetValue("HKEY_LOCAL_MACHINE\\" + EXCEPTION_HANDLER_NODE, "FilePath", null);
            if (path != null)
            {
                // A value that is present but not a string fails the "as" cast and is treated the
                // same as a missing value.
                string filePathInfo = path as string;
                if (filePathInfo != null)
                {
                    try
                    { 
                        // FilePath names a file. Only its directory is used to find the DLL, and
                        // the file itself must exist.
                        FileInfo value = new FileInfo(filePathInfo);
                        if (value.Exists)
                        {
                            // The choice follows the process bitness, so a 32-bit process on
                            // 64-bit Windows picks the 32-bit DLL.
                            string dllName = Environment.Is64BitProcess ? "CCtxExceptionHandler64.dll" : "CCtxExceptionHandler.dll";
                            fullPath = new FileInfo(Path.Combine(value.Directory.FullName, dllName));
                            if (fullPath.Exists)
                            {
                                return fullPath;
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // Any exception from a malformed path or denied access is swallowed and also ends
            // here.
            return null;
        }
    }
}
