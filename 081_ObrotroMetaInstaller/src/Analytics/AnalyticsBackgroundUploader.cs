/*
 * Runs one analytics upload at a time on a BackgroundWorker. StartAsyncUpload hands a two-item
 * argument list to the worker, and DoUpload unpacks it on a pool thread and calls
 * AnalyticsUploadClient.UploadAnonymously. RunWorkerCompleted then logs the outcome, and Dispose
 * waits for the worker to go idle before releasing it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Obrotro.MetaInstaller.Analytics
{
    /// <summary>
    /// BackgroundWorker thread for Telemetry / RTTF data upload to the RTTF website
    /// </summary>
    public class AnalyticsBackgroundUploader : IDisposable
    {
        private BackgroundWorker _workerThread;
        private bool _disposed;
        private readonly object _backgroundWorkerLock = new object();

        /// <summary>
        /// ctor
        /// </summary>
        public AnalyticsBackgroundUploader()
        {
            _workerThread = new BackgroundWorker();
            _workerThread.DoWork += DoUpload;
            _workerThread.RunWorkerCompleted += RunWorkerCompleted;
        }

        /// <summary>
        /// Starts Async upload to RTTF feeds api 
        /// </summary>
        /// <param name="ea"></param>
        public void StartAsyncUpload(object ea)
        {
            // The lock only serializes callers. BackgroundWorker still throws
            // InvalidOperationException if a previous upload is running, so a second start must
            // wait for RunWorkerCompleted.
            lock (_backgroundWorkerLock)
            {
                _workerThread.RunWorkerAsync(ea);
            }
        }

        /// <summary>
        /// Called when backgroundWorker thread has finished. 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                Log.TraceMsg("BackgroundUploader Cancelled: " + e.Result);
                return;
            }

            // An exception thrown inside DoUpload arrives here as e.Error rather than on the
            // caller's thread. This includes a failed HTTP request rethrown by the upload client.
            if (e.Error != null)
            {
                Log.TraceErr("BackgroundUploader Error: " + e.Error.Message);
                return;
            }

            Log.TraceMsg("BackgroundUploader Done: " + e.Result);
        }

        /// <summary>
        /// Called when backgroundWorker Thread starts..
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        internal void DoUpload(object sender, DoWorkEventArgs args)
        {
            var backgroundWorker = sender as BackgroundWorker;
            Log.TraceMsg("BackgroundUploader DoUpload");
            // The argument must be a List<object> holding the JSON text at index 0 and the
            // authorization key at index 1. Anything else ends in an exception, which is reported
            // through e.Error.
            var arguments = args.Argument as List<object>;
            var actualJson = (string)arguments[0];
            var uploadAuthPK = (string)arguments[1];
            args.Result = AnalyticsUploadClient.UploadAnonymously(actualJson, uploadAuthPK);
            // Cancellation is checked only after the upload returns, so a pending cancel does not
            // stop a request already in flight. It only marks the finished run as cancelled.
            if (backgroundWorker.CancellationPending)
            {
                args.Cancel = true;
            }
        }

        /// <summary>
        /// dispose
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        internal void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // Polls every 100 ms, so Dispose blocks the calling thread for as long as the
                // current upload takes. The _disposed flag makes any later call do nothing.
                while (_workerThread.IsBusy)
                {
                    System.Threading.Thread.Sleep(100);
                }
                _workerThread.Dispose();
                _workerThread = null;
                _disposed = true;
            }
        }
    }
}
