/*
 * Declares the COM activation manager, which starts a packaged app by its AppUserModelId with
 * arguments and options and reports the new process id.
 */
namespace AppLaunch
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The shell's activation manager, which starts a UWA app by its AppUserModelId.
    /// </summary>
    [ComImport, Guid("2e941141-7f97-4756-ba1d-9decde894a3d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IApplicationActivationManager
    {
        void ActivateApplication([In, MarshalAs(UnmanagedType.LPWStr)] string appUserModelId, [In, MarshalAs(UnmanagedType.LPWStr)] string arguments,
            [In] ActivateOptions options, [Out] out UInt32 processId);
    }

    /// <summary>
    /// ComImport with this CLSID makes new ApplicationActivationManager() create the COM object,
    /// which is then called through the interface.
    /// </summary>
    [ComImport, Guid("45BA127D-10A8-46EA-8AB7-56EA9078943C")]
    internal class ApplicationActivationManager : IApplicationActivationManager
    {
        /// <summary>
        /// InternalCall with the Runtime code type has the runtime route this call to the COM
        /// object rather than to a managed body.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public extern void ActivateApplication([In, MarshalAs(UnmanagedType.LPWStr)] string appUserModelId, [In, MarshalAs(UnmanagedType.LPWStr)] string arguments,
            [In] ActivateOptions options, [Out] out UInt32 processId);
    }
}
