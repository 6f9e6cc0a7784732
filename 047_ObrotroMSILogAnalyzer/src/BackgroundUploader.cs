/*
 * Runs an upload on a BackgroundWorker and logs how it ended. The constructor connects DoUpload to
 * the worker's DoWork event and RunWorkerCompleted to its completion event. StartAsyncUpload
 * passes its argument to RunWorkerAsync, so DoUpload receives it on a pool thread, casts it to
 * string and hands it to UploadClient.UploadAnonymously. The value that call returns becomes the
 * worker's result. Dispose waits for a running upload to finish before it releases the worker.
 */
using System;
using System.Threading;
using System.ComponentModel;

namespace Obrotro.MSILogAnalyzer
{
    public class BackgroundUploader : IDisposable
    {
        private readonly object _backgroundWorkerLock = new object();

        private BackgroundWorker _workerThread;
        private bool _disposed = false;

        public BackgroundUploader()
        {
            _workerThread = new BackgroundWorker();
            _workerThread.DoWork += new DoWorkEventHandler(DoUpload);
            _workerThread.RunWorkerCompleted += new RunWorkerCompletedEventHandler(RunWorkerCompleted);
        }

        public void StartAsyncUpload(object ea)
        {
            // The lock only keeps two starts from overlapping. RunWorkerAsync still throws
            // InvalidOperationException while an earlier upload is running.
            lock (_backgroundWorkerLock)
            {
                _workerThread.RunWorkerAsync(ea);
            }
        }

        public void RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                Log.TraceMsg("BackgroundUploader Cancelled: " + e.Result);
            }
            else if (e.Error != null)
            {
                // An exception that UploadAnonymously rethrows arrives here as e.Error.
                Log.TraceErr("BackgroundUploader Error: " + e.Error.Message);
            }
            else
            {
                Log.TraceMsg("BackgroundUploader Done: " + e.Result);
            }
        }

        internal void DoUpload(object sender, DoWorkEventArgs args)
        {
            var worker = sender as BackgroundWorker;

            Log.TraceMsg("BackgroundUploader DoUpload: args=" + args);

            var jsonLogZipFilePath = (string)args.Argument;

            args.Result = UploadClient.UploadAnonymously(jsonLogZipFilePath);

            // This is checked only after the upload call has returned, so a cancel request never
            // interrupts the request itself.
            if (worker.CancellationPending)
            {
                args.Cancel = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        internal void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // Polls every 100 ms until a running upload has finished, so the worker is never
                // disposed in the middle of DoUpload.
                while (_workerThread.IsBusy == true)
                    Thread.Sleep(100);
                _workerThread.Dispose();
                _workerThread = null;
                _disposed = true;
            }
        }
    }
}
