namespace Obrotro.Cam.ImageAnalysis.Internal {
    using System;
    using System.Security;
    using System.Text;
    using Obrotro.Cam.ImageAnalysis.Interop;

    /// <summary>
    /// Retrieves information about the current system.
    /// </summary>
    internal static class SystemInformation {
        static SystemInformation() {
            // A 64-bit process implies a 64-bit system; a 32-bit process is on a 64-bit system
            // only when running under WOW64.
            Is64BitOperatingSystem = (IntPtr.Size == 8) || IsWow64Process();
        }

        /// <summary>
        /// Gets a value indicating whether the current operating system supports a 64-bit architecture.
        /// </summary>
        public static bool Is64BitOperatingSystem { get; private set; }

        /// <summary>
        /// Gets special folder paths.
        /// </summary>
        /// <param name="folder">The special folder whose path is to be retrieved.</param>
        /// <returns>The path of the special folder.</returns>
        public static string GetFolderPath(SpecialFolder folder) {
            // 261 characters covers a path of the classic 260-character limit plus a terminator.
            var buffer = new StringBuilder(261);
            // The enum values are the shell folder identifiers themselves, so the cast needs no
            // mapping table.
            var csidl = (NativeMethods.CSIDL)folder;
            var hr = NativeMethods.SHGetFolderPath(IntPtr.Zero, csidl, IntPtr.Zero, NativeMethods.SHGFP.SHGFP_TYPE_CURRENT, buffer);
            // Any failing result yields an empty string rather than an exception, so callers must
            // treat empty as "folder unavailable".
            return hr == 0 ? buffer.ToString() : string.Empty;
        }

        /// <summary>
        /// Determines whether the current process is running under WOW64.
        /// </summary>
        /// <returns><c>true</c> if the process runs under WOW64; otherwise, <c>false</c>.</returns>
        private static bool IsWow64Process() {
            var result = NativeMethods.IsWow64Process(NativeMethods.GetCurrentProcess(), out var wow64ProcessStatus);
            // A failed call counts as not WOW64.
            return result && wow64ProcessStatus;
        }

        /// <summary>
        /// Contains values that specify system folders
        /// </summary>
        public enum SpecialFolder {
            /// <summary>
            /// The path to the administrative tools folder that is shared among all users.
            /// </summary>
            CommonAdminTools = 0x2F,

            /// <summary>
            /// The path to the file system directory that contains application shortcuts that are shared among all users.
            /// </summary>
            CommonPrograms = 0x17,

            /// <summary>
            /// The path to the file system directory that contains Start menu shortcuts that are shared among all users.
            /// </summary>
            CommonStartMenu = 0x16,

            /// <summary>
            /// The path to the file system directory that contains application shortcuts that are shared among all users to be executed during the startup process.
            /// </summary>
            CommonStartup = 0x18,

            /// <summary>
            /// The path to the x86 System folder. This value is not supported under Windows Vista.
            /// </summary>
            SystemX86 = 0x29,

            /// <summary>
            /// The path to the current user's profile. This value is the same as CSIDL_PROFILE.
            /// </summary>
            UserProfile = 0x28,

            /// <summary>
            /// The path to the Windows directory (usually C:\Windows). This value is the same as GetWindowsDirectory().
            /// </summary>
            Windows = 0x24
        }
    }
}
