// Stand-in for the WPF message window (System.Windows.Interop.HwndSource of PresentationCore), which Mono
// lacks: WPF does not run here. Compiled into 025, whose DesktopLockDetection creates the window to receive
// session notifications, in place of the WPF assembly, so that the agent's lock-detection thread starts and
// stops at its next Windows call (WTSRegisterSessionNotification) instead of failing to load. It makes no
// window: its Handle is zero and its hook is never called.
namespace System.Windows.Interop
{
    public delegate IntPtr HwndSourceHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled);

    public class HwndSourceParameters
    {
        public HwndSourceParameters(string name)
        {
            WindowName = name;
        }

        public string WindowName { get; set; }

        public HwndSourceHook HwndSourceHook { get; set; }

        public int WindowStyle { get; set; }
    }

    public class HwndSource
    {
        public HwndSource(HwndSourceParameters parameters)
        {
        }

        public IntPtr Handle
        {
            get { return IntPtr.Zero; }
        }
    }
}
