using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;
using GfxStatusIndicator.CdfModules;

namespace GfxStatusIndicator
{
    internal static class HotKeyManager
    {
        public static event EventHandler<HotKeyEventArgs> HotKeyPressed;
        //See https://msdn.microsoft.com/en-us/library/windows/desktop/ms646309(v=vs.85).aspx
        [DllImport("user32", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int hotkeyid, uint fsModifiers, uint vk);

        //See https://msdn.microsoft.com/en-us/library/windows/desktop/ms646327(v=vs.85).aspx
        [DllImport("user32", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int hotkeyid);

        private delegate bool RegisterHotKeyDelegate(IntPtr hwnd, int hotKeyId, uint modifiers, uint key);
        private delegate bool UnRegisterHotKeyDelegate(IntPtr hwnd, int hotKeyId);

        private static volatile MessageWindow wnd;
        private static volatile IntPtr hwnd;
        private static ManualResetEvent windowReadyEvent;
        private static int hotKeyIdCounter;

        /// <summary>
        /// The static constructor runs on first use of the class and starts the listener thread.
        /// Registration calls block until that thread's window exists.
        /// </summary>
        static HotKeyManager()
        {
            windowReadyEvent = new ManualResetEvent(false);
            hotKeyIdCounter = 0;

            // We create a dedicated thread and a dedicated window to listen the windows WM_HOTKEYPRESSED event.
            // Note that we cannot use the current main GUI thread as the WM_HOTKEYPRESSED event might be consumed by
            // other windows forms.
            var thread = new Thread(() =>
            {
                // Note that the below line forces us to launch in a dedicated thread.
                Application.Run(new MessageWindow());
            });
            thread.Name = "Keyboard listener";
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// RegisterHotKey binds the hotkey to the thread that owns hwnd, so registration must run
        /// on this window's thread for WM_HOTKEY to arrive here.
        /// </summary>
        private class MessageWindow : Form
        {
            private const int wmHotKey = 0x0312;
            public MessageWindow()
            {
                wnd = this;
                // Reading Handle forces the window handle to be created on the listener thread
                // before the ready event is signalled.
                hwnd = Handle;
                windowReadyEvent.Set();
            }

            protected override void WndProc(ref Message m)
            {
                if (m.Msg == wmHotKey)
                {
                    HotKeyEventArgs e = new HotKeyEventArgs(m.LParam);
                    HotKeyManager.OnHotKeyPressed(e);
                }
                base.WndProc(ref m);
            }
            /// <summary>
            /// Forcing visibility to false keeps Application.Run from ever showing the message-only
            /// form.
            /// </summary>
            protected override void SetVisibleCore(bool value)
            {
                // Don't allow to show this form.
                base.SetVisibleCore(false);
            }
        }

        //Register the hotkey
        public static int RegisterHotKey(Keys key, uint modifiers)
        {
            // This waits until the listener window has published wnd and hwnd. Without the wait,
            // Invoke below could see null.
            windowReadyEvent.WaitOne();
            // Ids start at 1 and only grow, so a re-registration never reuses the id of a hotkey
            // that was unregistered.
            int id = System.Threading.Interlocked.Increment(ref hotKeyIdCounter);

            GfxStatusIndicatorTracer.Cdf.TraceMsg("RegisteryHotkey: hotKeyId:{0}, modifiers: {1}, key: {2}", id, modifiers, key);

            // The result of RegisterHotKey is discarded, so the id is returned even when Windows
            // refused the combination.
            wnd.Invoke(new RegisterHotKeyDelegate(RegisterHotKey), hwnd, id, modifiers, (uint)key);

            GfxStatusIndicatorTracer.Cdf.TraceMsg("Registering hotkeyid {0}", id);
            return id;
        }

        // Unregisters the hot key with Windows.
        public static void UnregisterHotKey(int hotKeyId)
        {
            GfxStatusIndicatorTracer.Cdf.TraceMsg("Unregistering hotkeyid {0}", hotKeyId);
            // Invoke targets the P/Invoke overload through the delegate type, not this method, so
            // it does not recurse.
            wnd.Invoke(new UnRegisterHotKeyDelegate(UnregisterHotKey), hwnd, hotKeyId);
        }

        // Notifies event subscribers of HotKeyPressed event
        private static void OnHotKeyPressed(HotKeyEventArgs e)
        {
            // The event is raised on the listener thread, not the main UI thread.
            if (HotKeyPressed != null)
            {
                HotKeyPressed(null, e);
            }
        }
    }
}
