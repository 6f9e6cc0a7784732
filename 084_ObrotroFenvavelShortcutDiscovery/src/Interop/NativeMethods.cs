/*
 * Declares the shell32 SHGetFileInfo import with its flag and result structure, used to ask the
 * shell for a file's display name.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.Fenvavel.ShortcutDiscovery.Interop
{
    internal static class NativeMethods
    {
        [Flags]
        public enum SHGFI : uint
        {
            /// <summary>
            /// With this flag SHGetFileInfo fills szDisplayName.
            /// </summary>
            DisplayName = 0x000000200,
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            /// <summary>
            /// Fixed inline buffers of 260 and 80 UTF-16 characters give the native layout;
            /// cbFileInfo must be the struct's marshalled size.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        /// <summary>
        /// Unicode here matches the struct's CharSet.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, out SHFILEINFO psfi, uint cbFileInfo, uint uFlags);
    }
}
