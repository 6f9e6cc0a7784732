/*
 * Mirrors a native struct field for field, so marshalling copies it between managed and unmanaged
 * memory unchanged.
 */
namespace Obrotro.Dmc.Vda.Common
{
    using System.Runtime.InteropServices;

    /// <summary>A window's title bar as GetTitleBarInfo returns it (TITLEBARINFO).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TitleBarInfo
    {
        /// <summary>
        /// Set to the marshalled size of the struct before the call.
        /// </summary>
        public int cbSize;
        public int titleBarLeft;
        public int titleBarTop;
        public int titleBarRight;
        public int titleBarBottom;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public int[] windowState;
    }
}
