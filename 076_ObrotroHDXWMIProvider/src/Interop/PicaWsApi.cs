using System;
using System.Runtime.InteropServices;

namespace Obrotro.HDX.WMI.Provider.Interop
{
    /// <summary>
    /// The API of the single-session (xd) PICA stack: a virtual channel of the current session.
    /// </summary>
    internal static class PicaWsApi
    {
        [DllImport("PicaWsApi.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern IntPtr PICAOpenVirtualChannel(string virtualName);
    }
}
