namespace Obrotro.VirtApp.Vda.Launcher
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// Progress UI window for launching.
    /// </summary>
    public partial class LauncherProgressWindow : Window, IDisposable
    {
        /// <summary>
        /// Record whether the object has been disposed.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Background worker to launch application.
        /// </summary>
        private readonly BackgroundWorker _worker = new BackgroundWorker();

        /// <summary>
        /// Initializes a new instance of the LauncherProgressWindow class.
        /// </summary>
        /// <param name="args">The arguments pass from command line.</param>
        public LauncherProgressWindow(string[] args)
        {
            this.InitializeComponent();

            _worker.DoWork += new DoWorkEventHandler(VirtAppLauncher.BackGroundWorkerThread);
            // Must be set before any CancelAsync call, or CancelAsync throws
            // InvalidOperationException.
            _worker.WorkerSupportsCancellation = true;
            // Starts the launch as soon as the window is constructed, before it is shown; args
            // arrive as DoWorkEventArgs.Argument.
            _worker.RunWorkerAsync(args);
        }

        /// <summary>
        /// Event handler for new window loaded.
        /// </summary>
        /// <param name="sender">The parameter is not used.</param>
        /// <param name="e">The parameter is not used.</param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Event handler for Cancel button.
        /// </summary>
        /// <param name="sender">The parameter is not used.</param>
        /// <param name="e">The parameter is not used.</param>
        private void CancelButton_Click_1(object sender, RoutedEventArgs e)
        {
            // Disabling stops repeated clicks from issuing further cancel requests.
            this.CancelButton.IsEnabled = false;
            // This only sets CancellationPending; the launch stops only if the background thread
            // checks that flag, so it may still finish.
            _worker.CancelAsync();
            this.AppVMessage.Text = Resource.IDS_MSG_CANCELLING;
            // Greys the text so the disabled button also looks inactive.
            this.CancelButton.Foreground = new SolidColorBrush(Color.FromRgb(0x9d, 0x9d, 0x9d));
        }

        /// <summary>
        /// Event handler for close window.
        /// </summary>
        /// <param name="sender">The parameter is not used.</param>
        /// <param name="e">The parameter is not used.</param>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            this.CancelButton.IsEnabled = false;
            // e.Cancel is never set, so the window closes anyway; this only asks the launch to
            // stop.
            _worker.CancelAsync();
            this.AppVMessage.Text = Resource.IDS_MSG_CANCELLING;
        }

        /// <summary>
        /// Dispose the object.
        /// </summary>
        /// <param name="disposing">bool value.</param>
        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing after the first.
            if (!_disposed)
            {
                if (disposing)
                {
                    // The worker is a managed object, so it is released only on the explicit
                    // Dispose path.
                    _worker.Dispose();
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// Dispose the object.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
