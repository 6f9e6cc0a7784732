/*
 * Finds the window handle of the taskbar's notification-area toolbar by walking the shell window
 * tree from Shell_TrayWnd through TrayNotifyWnd and SysPager down to ToolbarWindow32. Each step
 * looks only among the children of the previous window.
 */
using System;
using System.Runtime.InteropServices;

namespace GfxStatusIndicator
{
    /// <summary>
    /// Get location of icon in sys tray
    /// See: http://stackoverflow.com/questions/7646091/c-sharp-get-the-location-cordinates-of-a-specific-system-tray-application/7646324#7646324
    /// </summary>
    class NotifyArea
    {
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindowEx(IntPtr hWndParent, IntPtr hWndChildAfter, string lpClassName, string lpWindowName);

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        public IntPtr GetNotifyAreaTrayHandle()
        {
            var handle = FindWindow("Shell_TrayWnd", null);
            if (handle != IntPtr.Zero)
            {
                // Passing IntPtr.Zero as the child-after handle makes FindWindowEx return the
                // first matching child.
                handle = FindWindowEx(handle, IntPtr.Zero, "TrayNotifyWnd", null);
                if (handle != IntPtr.Zero)
                {
                    handle = FindWindowEx(handle, IntPtr.Zero, "SysPager", null);
                    if (handle != IntPtr.Zero)
                    {
                        // This last lookup is returned as is, so it is IntPtr.Zero when the
                        // toolbar is missing, the same as an earlier failed step.
                        handle = FindWindowEx(handle, IntPtr.Zero, "ToolbarWindow32", null);
                        return handle;
                    }
                }
            }
            return IntPtr.Zero;
        }
    }
}
