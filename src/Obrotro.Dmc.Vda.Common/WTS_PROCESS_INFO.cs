namespace Obrotro.Dmc.Vda.Common
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>A process as WTSEnumerateProcessesEx lists it at level 0.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WTS_PROCESS_INFO
    {
        public int SessionID;
        public int ProcessID;
        public IntPtr pProcessName;
        public IntPtr pUserSid;
    }
}
