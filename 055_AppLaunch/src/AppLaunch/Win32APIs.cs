namespace AppLaunch {
    using System;
    using System.Runtime.InteropServices;

    internal static class Win32Helper
    {
        [System.Flags]
        private enum SendMessageTimeoutFlags : uint
        {
            SMTO_NORMAL = 0x0,
            SMTO_BLOCK = 0x1,
            SMTO_ABORTIFHUNG = 0x2,
            SMTO_NOTIMEOUTIFNOTHUNG = 0x8
        }

        const int WM_USER = 0x0400;

        /// <summary>
        /// Command code placed in dwData of WM_COPYDATA; the seamless host reads it to tell what
        /// the payload holds.
        /// </summary>
        const int TWI_M_CMD_WINDOW_ADD_GROUPID = 0x1000B;

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessageTimeout(
            IntPtr hWnd,
            UInt32 Msg,
            IntPtr wParam,
            IntPtr target,
            SendMessageTimeoutFlags fuFlags,
            UInt32 uTimeout,
            out UIntPtr lpdwResult);


        [StructLayout(LayoutKind.Sequential)]
        private struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public Int32 cbData;
            public IntPtr lpData;
        }

        /// <summary>
        /// Pack = 1 and the fixed 255-char string make the layout a constant size that the receiver
        /// can read as flat bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto, Pack = 1)]
        public struct UniversalAppInfo
        {
            public Int32 Pid;
            public Int32 Len;

            /// <summary>
            /// Ids longer than 254 characters are cut off when marshalled, since the fixed buffer
            /// also holds the terminator.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public String AppUserModelId;
        }

        #region IntPtrs
        public static IntPtr IntPtrAlloc<T>(T param)
        {
            IntPtr retval = Marshal.AllocHGlobal(Marshal.SizeOf<T>(param));
            Marshal.StructureToPtr<T>(param, retval, false);
            return retval;
        }

        public static void IntPtrFree(ref IntPtr preAllocated)
        {
            // Freeing a zero pointer is refused with an exception, and the pointer is reset to
            // zero after freeing so it cannot be freed twice.
            if (IntPtr.Zero == preAllocated)
            {
                throw (new NullReferenceException("error"));
            }
            Marshal.FreeHGlobal(preAllocated);
            preAllocated = IntPtr.Zero;
        }
        #endregion

        public static void SendToSeamless(IntPtr hwnd, UInt32 pid, string AppuserModelId)
        {
            UniversalAppInfo appInfo = new UniversalAppInfo();
            appInfo.AppUserModelId = AppuserModelId;
            Marshal.SizeOf<UniversalAppInfo>(appInfo);
            appInfo.Pid = (int)pid;
            // Counts the terminating null, so "A!B" gives a length of 4.
            appInfo.Len = (AppuserModelId.Length + 1);

            // WM_COPYDATA copies the data into the receiving process, so these buffers can be
            // freed as soon as the call returns.
            IntPtr appInfoBuffer = Marshal.AllocCoTaskMem(Marshal.SizeOf<UniversalAppInfo>(appInfo));
            Marshal.StructureToPtr<UniversalAppInfo>(appInfo, appInfoBuffer, false);
            // This second copy is never sent; it is freed at the end like the other buffers.
            var appInfoCopy = IntPtrAlloc<UniversalAppInfo>(appInfo);

            COPYDATASTRUCT cd = new COPYDATASTRUCT();
            cd.dwData = (IntPtr)TWI_M_CMD_WINDOW_ADD_GROUPID;
            cd.lpData = appInfoBuffer;
            cd.cbData = Marshal.SizeOf<UniversalAppInfo>(appInfo);

            // lParam must point to a COPYDATASTRUCT in unmanaged memory, so the struct is
            // marshalled here.
            IntPtr lParam = Marshal.AllocCoTaskMem((Marshal.SizeOf<COPYDATASTRUCT>(cd)));
            Marshal.StructureToPtr<COPYDATASTRUCT>(cd, lParam, false);

            UIntPtr retVal;

            // mark AppUserModelId as an application
            SendMessageTimeout(hwnd, WM_COPYDATA, IntPtr.Zero, lParam, SendMessageTimeoutFlags.SMTO_NORMAL, 1000, out retVal);
            Marshal.FreeCoTaskMem(lParam);
            Marshal.FreeCoTaskMem(appInfoBuffer);
            IntPtrFree(ref appInfoCopy);
        }

        private const Int32 WM_GROUPID = WM_USER + 1;
        public const Int32 WM_COPYDATA = 0x4a;
        public const string SEAMLESS_WINDOW = "Seamless Host Agent - user mode support";
    }

    public enum ActivateOptions
    {
        None = 0x00000000,  // No flags set
        DesignMode = 0x00000001,  // The application is being activated for design mode, and thus will not be able to
                                  // to create an immersive window. Window creation must be done by design tools which
                                  // load the necessary components by communicating with a designer-specified service on
                                  // the site chain established on the activation manager.  The splash screen normally
                                  // shown when an application is activated will also not appear.  Most activations
                                  // will not use this flag.
        NoErrorUI = 0x00000002,  // Do not show an error dialog if the app fails to activate.                                
        NoSplashScreen = 0x00000004,  // Do not show the splash screen when activating the app.
    }
}
