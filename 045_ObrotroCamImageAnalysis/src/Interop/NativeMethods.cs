namespace Obrotro.Cam.ImageAnalysis.Interop
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// The Windows functions that the library calls (shell32, kernel32 and msi.dll).
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// The shell link flag of an advertised (Windows Installer) shortcut.
        /// </summary>
        public const uint SLDF_HAS_DARWINID = 0x1000;

        /// <summary>
        /// The shell folder identifiers that SystemInformation.SpecialFolder takes.
        /// </summary>
        public enum CSIDL
        {
            CSIDL_COMMON_STARTMENU = 0x16,
            CSIDL_COMMON_PROGRAMS = 0x17,
            CSIDL_COMMON_STARTUP = 0x18,
            CSIDL_WINDOWS = 0x24,
            CSIDL_PROFILE = 0x28,
            CSIDL_SYSTEMX86 = 0x29,
            CSIDL_COMMON_ADMINTOOLS = 0x2F
        }

        /// <summary>
        /// Whether SHGetFolderPath returns the folder's current or default path.
        /// </summary>
        public enum SHGFP : uint
        {
            SHGFP_TYPE_CURRENT = 0,
            SHGFP_TYPE_DEFAULT = 1
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHGetFolderPath(IntPtr hwndOwner, CSIDL nFolder, IntPtr hToken, SHGFP dwFlags, StringBuilder pszPath);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWow64Process(IntPtr hProcess, [MarshalAs(UnmanagedType.Bool)] out bool wow64Process);

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetCurrentProcess();

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern uint MsiGetShortcutTarget(string szShortcutTarget, StringBuilder szProductCode, StringBuilder szFeatureId, StringBuilder szComponentCode);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern int MsiGetComponentPath(string szProduct, string szComponent, StringBuilder lpPathBuf, ref uint pcchBuf);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern uint MsiGetProductInfo(string szProduct, string szProperty, StringBuilder lpValueBuf, ref uint pcchValueBuf);
    }
}
