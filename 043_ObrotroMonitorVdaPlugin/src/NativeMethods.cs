/*
 * Holds Win32 interop for listing terminal-service sessions, freeing their buffers and testing the
 * OS kind, along with shared enums and handler delegates. WTSEnumerateSessions fills a native
 * buffer, and that buffer must go to WTSFreeMemory once it has been read. IsOS narrows its
 * argument before it calls Shlwapi.
 */
namespace Obrotro.Monitor.VdaPlugin
{
    using System;
    using System.Runtime.InteropServices;

    public static class NativeMethods
    {
        /// <summary>
        /// The value passed to IsOS to ask whether the system is any server edition.
        /// </summary>
        public const int OS_ANYSERVER = 29;

        /// <summary>
        /// Returns nonzero on success. The session array pointer and its length come back through
        /// processInfoHandle and count, and SetLastError lets Marshal.GetLastWin32Error report the
        /// failure cause.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern int WTSEnumerateSessions(IntPtr serverHandle, [MarshalAs(UnmanagedType.U4)] int reserved, [MarshalAs(UnmanagedType.U4)] int version, ref IntPtr processInfoHandle, [MarshalAs(UnmanagedType.U4)] ref int count);
        /// <summary>
        /// Must receive the pointer filled by WTSEnumerateSessions after its entries are copied
        /// out.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern void WTSFreeMemory(IntPtr memoryHandle);
        [DllImport("Shlwapi.dll", EntryPoint = "IsOS")]
        private static extern bool IsOSNative(uint dwOS);

        public static bool IsOS(ulong dwOS)
        {
            // unchecked drops the upper 32 bits, so 29 passes unchanged, but 0x10000001D also
            // becomes 29.
            return IsOSNative(unchecked((uint)dwOS));
        }
    }

    public enum Operationtype
    {
        Timer,
        Event
    }

    public enum PropertyType
    {
        [System.ComponentModel.Description("Specifies static type to indicates properties of WMI class which will be never  modified.")]
        Static = 0,

        [System.ComponentModel.Description("Specify dynamic type to indicate properties of WMI class which are dynamic.")]
        Dynamic = 1,

        [System.ComponentModel.Description("Specify Key type to indiacte properties of WMI class which can be used to identify the data.")]
        Key = 2
    }

    /// <summary>
    /// The member order gives the native connect-state values, so WTSActive is 0 and WTSInit is 9.
    /// Reordering the members would misread State.
    /// </summary>
    public enum WTS_CONNECTSTATE_CLASS
    {
        WTSActive,
        WTSConnected,
        WTSConnectQuery,
        WTSShadow,
        WTSDisconnected,
        WTSIdle,
        WTSListen,
        WTSReset,
        WTSDown,
        WTSInit
    }

    /// <summary>
    /// Each handler receives its matching event args and returns a bool.
    /// </summary>
    public delegate bool ProfileLoadUPMEventHandler(ProfileLoadUPMEventArgs e);

    public delegate bool ProfileLoadDataEventHandler(ProfileLoadDataEventArgs e);

    public delegate bool LogonMetricsDataEventHandler(LogonMetricsDataEventArgs e);

    public delegate bool UxEuemDataEventHandler(UxEuemDataEventArgs e);
}
