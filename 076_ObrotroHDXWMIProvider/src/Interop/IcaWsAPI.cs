using System;
using System.Runtime.InteropServices;

namespace Obrotro.HDX.WMI.Provider.Interop
{
    /// <summary>
    /// The WinStation API of the multi-session (xa) ICA stack: virtual channels of a session.
    /// </summary>
    internal static class IcaWsAPI
    {
        [DllImport("IcaWsApi.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern IntPtr CtxWSVirtualChannelOpen(IntPtr hServer, uint sessionId, string virtualName);

        [DllImport("IcaWsApi.dll", SetLastError = true)]
        public static extern IntPtr CtxWSGetFileHandleFromChannel(IntPtr hChannel);

        [DllImport("IcaWsApi.dll", SetLastError = true)]
        public static extern bool CtxWSVirtualChannelClose(IntPtr hChannel);
    }
}
