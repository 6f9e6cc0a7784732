namespace Obrotro.Console.Chrome
{
    using System;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Controls;
    /// <summary>
    /// Overlay that stays collapsed outside remote sessions. It never takes focus or hit tests, so
    /// clicks pass through to the elements underneath.
    /// </summary>
    public class DisplayDitherOverlay : Control
    {
        static DisplayDitherOverlay()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DisplayDitherOverlay), new FrameworkPropertyMetadata(typeof(DisplayDitherOverlay)));
        }

        public DisplayDitherOverlay() : base()
        {
            this.Focusable = false;
            this.IsHitTestVisible = false;
            // Starts visible. The actual decision is made in OnLoaded.
            this.Visibility = Visibility.Visible;
            this.Loaded += (s, e) => this.OnLoaded();
        }

        private void OnLoaded()
        {
            // Checked on every Loaded event. A change of session while the control stays loaded is
            // not picked up.
            this.Visibility = ShouldShow() ? Visibility.Visible : Visibility.Collapsed;
        }

        private static bool ShouldShow()
        {
            // GetSystemMetrics returns nonzero for this metric only in a remote session.
            return 0 != NativeMethods.GetSystemMetrics(NativeMethods.SystemMetric.SM_REMOTESESSION);
        }
        static class NativeMethods
        {
            public enum SystemMetric
            {
                /// <summary>
                /// Terminal Services -- Windows XP, several flavors of Windows
                /// Server, Windows Vista, and Windows Server 2008 only. 
                /// Nonzero if the current session is a remote session; 
                /// zero if it is a console session
                /// </summary>
                SM_REMOTESESSION = 0x1000
            }

            [DllImport("user32.dll")]
            public static extern int GetSystemMetrics(SystemMetric smIndex);
        }
    }
}
