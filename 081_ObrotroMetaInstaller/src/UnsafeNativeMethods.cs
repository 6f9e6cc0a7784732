using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security;
using System.Security.Permissions;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Restart Manager, terminal session and shell imports. All return codes are passed back raw
    /// for callers to check.
    /// </summary>
    [SecurityCritical]
    [SecurityPermission(SecurityAction.LinkDemand)]
    internal static class UnsafeNativeMethods
    {
        /// <summary>
        /// Success return code. Used by Restart Manager.
        /// </summary>
        internal const uint S_OK = 0;

        /// <summary>
        /// Error code returned when an argument is invalid.
        /// </summary>
        internal const uint E_INVALIDARG = 0x80070057;

        #region Restart Manager API

        // Maximum length of an application name returned by Restart Manager
        private const int MAX_APP_NAME = 255;

        // Maximum length of a service name returned by Restart Manager
        private const int MAX_SVC_SHORT_NAME = 63;

        /// <summary>
        /// Types of application that Restart Manager handles.
        /// </summary>
        internal enum RmAppType
        {
            RmUnknownApp = 0,
            RmMainWindow = 1,
            RmOtherWindow = 2,
            RmService = 3,
            RmExplorer = 4,
            RmConsole = 5,
            /// <summary>
            /// Values must match the native RM_APP_TYPE numbering, because the field is marshalled
            /// by value.
            /// </summary>
            RmCritical = 1000
        }

        /// <summary>
        /// A structure that contains the unique process identifier for a
        /// process and the time that the process was created.
        ///
        /// See: http://msdn.microsoft.com/en-us/library/windows/desktop/hh446801(v=vs.85).aspx
        /// </summary>
        /// <remarks>
        /// Because its unmanaged counterpart doesn't add any extra padding/cache
        /// we should use default pack alignment.
        /// </remarks>
        [StructLayout(LayoutKind.Sequential)]
        internal struct RmProcessStartInfo
        {
            /// <summary>
            /// The unique identifier for a process.
            /// To get a process identifier, use the GetCurrentProcessID function or the GetProcessId function.
            /// </summary>
            internal int ProcessId;

            /// <summary>
            /// The time at which the process was created.
            /// </summary>
            /// <remarks>
            /// FILETIME is a "plain old CLR object", so using it like this without MarshalAs is legit.
            /// </remarks>
            internal System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        /// <summary>
        /// Structure that describes an application using a resource to be shut down and restarted.
        ///
        /// For more info: http://msdn.microsoft.com/en-us/library/windows/desktop/aa373682(v=vs.85).aspx
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct RmProcessInfo
        {
            /// <summary>
            /// Specifies the RM_PROCESS_INFO of the process.
            /// </summary>
            /// <remarks>
            /// Because its unmanaged counterpart doesn't add any extra packing/cache
            /// we use default pack alignment (rather than Pack = 4).
            /// </remarks>
            internal RmProcessStartInfo ProcessStartInfo;

            /// <summary>
            /// The application name.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            internal string ApplicationName;

            /// <summary>
            /// The service short name.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            internal string ServiceShortName;

            /// <summary>
            /// Type of application.
            /// </summary>
            internal RmAppType ApplicationType;

            /// <summary>
            /// Specifies the status of this application, whether it has been shutdown or restarted.
            /// </summary>
            internal uint AppStatus;

            /// <summary>
            /// Specifies terminal session id of this application.
            ///
            /// Use the ProcessIdToSessionId function to get the session identifier associated with a specified process identifier.
            /// </summary>
            internal uint TerminalSessionId;

            /// <summary>
            /// Specifies whether the application can be restarted by Restart Manager.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)]
            internal bool Restartable;
        }

        /// <summary>
        /// Re-register files to notify applications and services with interest in the given DLL(s) that it should stop using them.
        /// </summary>
        [DllImport("rstrtmgr.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        internal static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames, uint nApplications, [In] RmProcessStartInfo[] rgApplications, uint nServices, string[] rgsServiceNames);

        /// <summary>
        /// Starts new Restart Manager session.
        /// </summary>
        [DllImport("rstrtmgr.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        internal static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);

        /// <summary>
        /// Closes the Restart Manager session.
        /// </summary>
        [DllImport("rstrtmgr.dll", SetLastError = false)]
        internal static extern int RmEndSession(uint pSessionHandle);

        /// <summary>
        /// Two-call pattern: when the supplied array is too small, pnProcInfoNeeded reports the
        /// required count and the call is repeated with a larger array. pnProcInfo carries the
        /// capacity in and the filled count out.
        /// </summary>
        [DllImport("rstrtmgr.dll", SetLastError = false)]
        internal static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo, [In, Out] RmProcessInfo[] rgAffectedApps, ref uint lpdwRebootReasons);

        #endregion

        #region Win32 API

        /// <summary>
        /// Enumeration of retrieved session information.
        /// </summary>
        internal enum WtsInfoClass
        {
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            WTSClientProtocolType,
            WTSIdleTime,
            WTSLogonTime,
            WTSIncomingBytes,
            WTSOutgoingBytes,
            WTSIncomingFrames,
            WTSOutgoingFrames,
            WTSClientInfo,
            WTSSessionInfo
        }

        /// <summary>
        /// Used to query for session information.
        /// </summary>
        [DllImport("Wtsapi32.dll")]
        [return: MarshalAs(UnmanagedType.U1)]
        internal static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WtsInfoClass wtsInfoClass, out IntPtr ppBuffer, out int pBytesReturned);

        /// <summary>
        /// Used to free memory allocated by the WTSQuerySessionInformation function.
        /// </summary>
        /// <param name="pointer">A pointer to the memory to free.</param>
        [DllImport("Wtsapi32.dll")]
        internal static extern void WTSFreeMemory(IntPtr pointer);

        /// <summary>
        /// Retrieves the full path of a known folder identified by the folder's KNOWNFOLDERID.
        /// </summary>
        /// <param name="rfid">Reference to the KNOWNFOLDERID that identifies the folder.</param>
        /// <param name="dwFlags">Flags that specify special retrieval options. Callers are encouraged to use KF_FLAG_DEFAULT (default behavior).</param>
        /// <param name="hToken">Access token that represents a particular user. This value is generally NULL. See remarks.</param>
        /// <param name="pszPath">When this method returns, contains the address of a pointer to a null-terminated Unicode string that specifies the path of the known folder.</param>
        /// <returns>Possible return codes: 1. S_OK 2. E_FAIL 3. E_INVALIDARG 4. E_UNEXPECTED 5. Path not found 6. Invalid user</returns>
        [DllImport(@"shell32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern uint SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr pszPath);

        /// <summary>
        /// KNOWNFOLDERID values passed to SHGetKnownFolderPath.
        /// </summary>
        internal static readonly Guid ProgramFiles = new Guid("905e63b6-c1bf-494e-b29c-65b732d3d21a");
        internal static readonly Guid ProgramFilesX86 = new Guid("7C5A40EF-A0FB-4BFC-874A-C0F2E0B9FA8E");

        #endregion
    }
}
