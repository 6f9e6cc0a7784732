/*
 * Constants and P/Invoke declarations for Win32 window, process, session and account calls, plus
 * one helper, GetAppIcon, that chains three of them to find a window's icon. Imports marked
 * CharSet.Auto bind to the Unicode entry points on Windows, so StringBuilder sizes count
 * characters. Only imports declared with SetLastError let Marshal.GetLastWin32Error report their
 * failure; for the others it holds an unrelated value.
 */
namespace Obrotro.Dmc.Vda.Common
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>The Win32 calls of the Director VDA stack: windows (user32, dwmapi), processes and memory (kernel32,
    /// psapi), sessions (wtsapi32) and accounts (advapi32).</summary>
    public static class NativeMethods
    {
        /// <summary>
        /// GetPackageId and GetPackagePath return one of these codes directly instead of a BOOL.
        /// </summary>
        public const int ERROR_SUCCESS = 0;
        /// <summary>
        /// GetPackageId and LookupAccountSid report this when the buffer is too small and write the
        /// needed size back. A second call with that size can then succeed.
        /// </summary>
        public const int ERROR_INSUFFICIENT_BUFFER = 122;
        /// <summary>
        /// GetPackageId's result for a process that has no package identity.
        /// </summary>
        public const int APPMODEL_ERROR_NO_PACKAGE = 15700;

        /// <summary>
        /// Attribute index for DwmGetWindowAttribute, which writes a nonzero int, size 4, when the
        /// window is cloaked. Its return value is an HRESULT, 0 on success.
        /// </summary>
        public const int DWMWA_CLOAKED = 14;

        /// <summary>
        /// Indexes for GetWindowLong: the style word holds the WS_ bits, and the extended style
        /// word holds WS_EX_TOOLWINDOW.
        /// </summary>
        public const int GWL_STYLE = -16;
        public const int GWL_EXSTYLE = -20;
        /// <summary>
        /// Three of these bits combine into DESIRED_WS = 0x10000000 | 0x00040000 | 0x00010000 =
        /// 0x10050000. A style has all three only when (style &amp; DESIRED_WS) == DESIRED_WS.
        /// </summary>
        public const int WS_VISIBLE = 0x10000000;
        public const int WS_CLIPCHILDREN = 0x02000000;
        public const int WS_THICKFRAME = 0x00040000;
        public const int WS_MAXIMIZEBOX = 0x00010000;

        /// <summary>A visible window with a sizing border and a maximize button.</summary>
        public const int DESIRED_WS = WS_VISIBLE | WS_THICKFRAME | WS_MAXIMIZEBOX;
        /// <summary>
        /// An extended-style bit, so it is tested against the GWL_EXSTYLE value, not the GWL_STYLE
        /// value.
        /// </summary>
        public const int WS_EX_TOOLWINDOW = 0x00000080;

        /// <summary>
        /// Posting WM_SYSCOMMAND with SC_CLOSE asks a window to close as its system menu would.
        /// PostMessage returns without waiting for the window to act.
        /// </summary>
        public const int WM_SYSCOMMAND = 0x0112;
        public const uint SC_CLOSE = 0xF060;
        /// <summary>
        /// WM_GETICON's wParam picks ICON_BIG or ICON_SMALL; GCL_HICON is the GetClassLongPtr index
        /// of the class icon.
        /// </summary>
        public const int WM_GETICON = 0x007F;
        public const int ICON_SMALL = 0;
        public const int ICON_BIG = 1;
        public const int GCL_HICON = -14;

        /// <summary>
        /// Callback for EnumDesktopWindows; returning false stops the enumeration early.
        /// </summary>
        public delegate bool EnumDesktopWindowsDelegate(IntPtr windowHandle, int lParam);

        /// <summary>The icon of a window: the one it was given (big, else small), else its class's.</summary>
        public static IntPtr GetAppIcon(IntPtr windowHandle)
        {
            // SendMessage waits for the window's thread to handle WM_GETICON, so a hung window
            // blocks this call.
            IntPtr icon = SendMessage(windowHandle, WM_GETICON, new IntPtr(ICON_BIG), IntPtr.Zero);
            if (icon == IntPtr.Zero)
            {
                icon = SendMessage(windowHandle, WM_GETICON, new IntPtr(ICON_SMALL), IntPtr.Zero);
            }

            // When both messages return zero it falls back to the class icon, which is also zero
            // when the class has none.
            return icon != IntPtr.Zero ? icon : GetClassLongPtr(windowHandle, GCL_HICON);
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX buffer);

        /// <summary>
        /// Returns zero on failure; a nonzero handle stays open until CloseHandle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(ProcessAccessOption access, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, int processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool TerminateProcess(IntPtr processHandle, uint exitCode);

        /// <summary>
        /// A process handle is signalled when the process ends, so after TerminateProcess this
        /// waits up to the given milliseconds. A result of 0 means the process exited in time.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

        /// <summary>
        /// size goes in as the buffer's capacity in characters and comes back as the number of
        /// characters written, without the terminator.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool QueryFullProcessImageName(IntPtr processHandle, int flags, StringBuilder exeName, ref int size);

        /// <summary>
        /// Returns an error code. With bufferLength 0 it reports ERROR_INSUFFICIENT_BUFFER and sets
        /// bufferLength to the needed byte count. The filled buffer is what GetPackagePath takes as
        /// packageId.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern int GetPackageId(IntPtr processHandle, ref int bufferLength, IntPtr buffer);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern int GetPackagePath(IntPtr packageId, int reserved, ref IntPtr pathLength, IntPtr path);

        /// <summary>
        /// Returns the number of characters copied, or 0 on failure; a zero module handle asks for
        /// the process's executable.
        /// </summary>
        [DllImport("psapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern uint GetModuleFileNameEx(IntPtr processHandle, IntPtr module, StringBuilder fileName, int size);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnumDesktopWindows(IntPtr desktop, EnumDesktopWindowsDelegate callback, IntPtr lParam);

        /// <summary>
        /// A null class or window name matches any window. FindWindowEx with a zero childAfter
        /// starts at the first child.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowName);

        /// <summary>
        /// The length excludes the terminator, so GetWindowText needs a maxCount of length + 1; a
        /// 7-character title needs 8.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern int GetWindowTextLength(IntPtr windowHandle);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern int GetWindowText(IntPtr windowHandle, StringBuilder text, int maxCount);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern int GetClassName(IntPtr windowHandle, StringBuilder className, int maxCount);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsHungAppWindow(IntPtr windowHandle);

        /// <summary>
        /// The system shows a ghost window in place of a hung window; these two calls map each
        /// window to the other.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr GhostWindowFromHungWindow(IntPtr windowHandle);

        [DllImport("user32.dll")]
        public static extern IntPtr HungWindowFromGhostWindow(IntPtr windowHandle);

        /// <summary>
        /// Both overloads marshal the same 32-bit process id. The return value is the window's
        /// thread id, or 0 on failure.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint GetWindowThreadProcessId(IntPtr windowHandle, ref int processId);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint GetWindowThreadProcessId(IntPtr windowHandle, ref uint processId);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern int GetWindowLong(IntPtr windowHandle, int index);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool PostMessage(IntPtr windowHandle, uint message, UIntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr windowHandle, int message, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr GetClassLongPtr(IntPtr windowHandle, int index);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DestroyIcon(IntPtr icon);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWindowVisible(IntPtr windowHandle);

        [DllImport("user32.dll")]
        public static extern IntPtr GetParent(IntPtr windowHandle);

        [DllImport("user32.dll")]
        public static extern IntPtr GetAncestor(IntPtr windowHandle, GetAncestorOption flags);

        [DllImport("user32.dll")]
        public static extern IntPtr GetDesktopWindow();

        [DllImport("user32.dll")]
        public static extern IntPtr GetLastActivePopup(IntPtr windowHandle);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetTitleBarInfo(IntPtr windowHandle, ref TitleBarInfo titleBarInfo);

        [DllImport("dwmapi.dll")]
        public static extern int DwmGetWindowAttribute(IntPtr windowHandle, int attribute, ref int value, int size);

        /// <summary>
        /// Returns nonzero on success; the session array it allocates is released with
        /// WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern int WTSEnumerateSessions(IntPtr server, int reserved, int version, ref IntPtr sessionInfo, ref int count);

        [DllImport("wtsapi32.dll")]
        public static extern void WTSFreeMemory(IntPtr memory);

        /// <summary>
        /// level goes in as the requested info level. The process array is released with
        /// WTSFreeMemoryEx, passing the matching type class and count.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool WTSEnumerateProcessesEx(IntPtr server, ref int level, int sessionId, ref IntPtr processInfo, ref int count);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool WTSFreeMemoryEx(int typeClass, IntPtr memory, int count);

        /// <summary>
        /// The SID it returns is allocated by the system and is released with LocalFree.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ConvertStringSidToSid(string stringSid, ref IntPtr sid);

        /// <summary>
        /// A null systemName looks the SID up on the local machine. Both sizes go in as capacities
        /// in characters and, on ERROR_INSUFFICIENT_BUFFER, come back as the needed sizes.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool LookupAccountSid(string systemName, IntPtr sid, StringBuilder name, ref int nameSize, StringBuilder domainName, ref int domainNameSize, ref SID_NAME_USE use);
    }
}
