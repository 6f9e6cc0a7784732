using System.Collections.ObjectModel;
using System.Threading;
using System;
using System.Threading.Tasks;
using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Monitor.Common.Extensions;
using Obrotro.Monitor.Logic;

namespace Obrotro.Monitor.Common
{
    /// <summary>
    /// Thread safe, generic Queue for processing items in Collections. Uses a Background thread to process items in  the collection, based on size Limit
    /// and a wait time limit.
    /// </summary>
    /// <typeparam name="T">The typ e of data the queue will hold</typeparam>
    public abstract class MultithreadedCollectionQueue<T> : IDisposable, ILogger
    {
        /// <summary>
        /// Both the wait timeout and the minimum time between timed flushes.
        /// </summary>
        public TimeSpan CheckPeriod { get; set; }
        public int MaxQueueItemsBeforeProcessing { get; set; }

        public int MaxQueueItems
        {
            // Hard cap before items are dropped. Example: with the default threshold of 1000, the
            // cap is 100000.
            get { return 100 * MaxQueueItemsBeforeProcessing; }
        }
        public Logger MessageLogger { get; set; }
        public Logger ErrorLogger { get; set; }

        private ManualResetEventSlim DataReadyEvent { get; set; }
        private CancellationTokenSource StopTokenSource { get; set; } 

        private Collection<T> _queue = null;
        private bool maxQueueSizeExceeded = false;

        /// <summary>
        /// Abstract Method for processing the Collection 
        /// </summary>
        /// <param name="data">Items taken from the queue</param>
        protected abstract void ProcessData(Collection<T> data);

        protected MultithreadedCollectionQueue() 
        {
            MaxQueueItemsBeforeProcessing = 1000;
            CheckPeriod = new TimeSpan(0, 0, 1);
            _queue = new Collection<T>();
            // The stop token allows the background thread to be stopped when the object gets disposed.
            StopTokenSource = new CancellationTokenSource();
            // The data ready event is set when a item needs to be processed by the Background thread.
            DataReadyEvent = new ManualResetEventSlim();

            // Captured on the constructing thread so that the background task's logs use the same
            // virtual site.
            var virtualSiteId = VirtualSiteManager.Initialized 
                ? MonitorVirtualSiteContextBase.MonitorVirtualSiteId 
                : Guid.Empty;

            // Capture the Cancellation Token and start up background thread.
            Task.Factory.StartNew(() => ProcessDataLoop(StopTokenSource.Token, virtualSiteId), StopTokenSource.Token);
        }

        /// <summary>
        /// Background Thread to process Data. Sleeps until the stop token or Data Ready Event is signaled, handling different ciscumstances
        /// within the queue
        /// </summary>
        /// <param name="stopToken">Triggered when the object is disposed.</param>
        protected void ProcessDataLoop(CancellationToken stopToken, Guid virtualSiteId)
        {
            if (VirtualSiteManager.Initialized)
            {
                MonitorVirtualSiteContextBase.MonitorVirtualSiteId = virtualSiteId;
            }

            var dataSignalled = false;        // Set to true if the data ready event was signaled
            var readyCancelled = false;     // Set to true it he ReadyEvent was cancelled.
            var lastProcessTime = DateTime.UtcNow;
            while (true)
            {
                try
                {
                    // Returns true when AddToQueue has signalled and false on timeout.
                    dataSignalled = DataReadyEvent.Wait(CheckPeriod, stopToken);
                }
                catch (OperationCanceledException)
                {
                    readyCancelled = true;
                }

                // The loop only ends on cancellation; ProcessData exceptions are logged and the
                // loop keeps going.
                if (stopToken.IsCancellationRequested || readyCancelled)
                {
                    LogInfo("Queue data processing cancellation has been requested.");

                    // Break out of loop when stopping
                    break;
                }

                int dataCount = 0;

                lock (_queue)
                {
                    dataCount = _queue.Count;
                }
                
                try
                {
                    // Don't process unless We've hit the time OR max  count elapse limit
                    if ((dataSignalled && (dataCount >= MaxQueueItemsBeforeProcessing || (DateTime.UtcNow - lastProcessTime) >= CheckPeriod))
                        || (!dataSignalled && dataCount > 0))
                    {
                        LogInfo("Processing Data in queue. Reason: {0}, Count:{1}, Type:{2}",
                                dataSignalled && dataCount >= MaxQueueItemsBeforeProcessing ? "Max queued items threshold was reached." : "Max time threshold has been reached",
                                dataCount,
                                typeof(T).ToString());
                        // ProcessData runs outside the queue lock, so producers are not blocked
                        // while a batch is handled.
                        ProcessData(GetQueuedData());
                        lastProcessTime = DateTime.UtcNow;
                    }
                    else
                    {
                        // Reset event if conditions haven't been met.
                        DataReadyEvent.Reset();
                    }
                }
                catch (Exception ex)
                {
                    LogError(" Exception while processing items in Queue. Exception: {0}, {1}, Count: {2}, Type: {3} ", ex.DetailedMessage(), ex.StackTrace, dataCount, typeof(T).ToString());
                }
            }

            // Disposed by the loop, so it must exit before anything else uses StopTokenSource.
            StopTokenSource.Dispose();
        }

        /// <summary>
        /// Adds item to the queue 
        /// </summary>
        /// <param name="payload">Item to added to the queue</param>
        protected void AddToQueue(T payload)
        {
            lock (_queue)
            {
                // Items past the cap are dropped silently; the error is logged once per overflow
                // episode.
                if (_queue.Count < MaxQueueItems)
                {
                    if (maxQueueSizeExceeded)
                    {
                        // Log a message that we are now safe to continue queuing messages again
                        LogInfo("Max queue items of {0} not exceeded anymore. Adding events to queue", MaxQueueItems);
                        maxQueueSizeExceeded = false;
                    }

                    _queue.Add(payload);
                }
                else if (!maxQueueSizeExceeded)
                {
                    LogError("Max queue items of {0} has been exceeded. Dropping events until the queue is reduced", MaxQueueItems);
                    maxQueueSizeExceeded = true;
                }
            }

            // Set even when the item was dropped, so the consumer wakes and drains the queue.
            DataReadyEvent.Set();
        }

        /// <summary>
        /// Standard Implementation of Disposable
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Signal the background thread to stop.
                StopTokenSource.Cancel();
                // Wakes the waiting loop at once; the loop notices the cancelled token and exits.
                DataReadyEvent.Set();
                DataReadyEvent.Dispose();
            }
        }

        /// <summary>
        /// Returns a collection of the data in the queue. Thread safe and resets the DataReadyEvent.
        /// </summary>
        /// <returns>New Collection of items purged from the queue.</returns>
        private Collection<T> GetQueuedData()
        {
            // Copies the items out and empties the queue under the same lock that producers take,
            // so the batch being processed is never added to.
            Collection<T> itemsToProcess = new Collection<T>();
            lock (_queue)
            {
                foreach (T item in _queue)
                {
                    itemsToProcess.Add(item);
                }
                _queue.Clear();
            }
            DataReadyEvent.Reset();

            return itemsToProcess;
        }

        #region Logging Helpers

        private void LogError(string format, params object[] args)
        {
            if (ErrorLogger != null)
            {
                ErrorLogger(format, args);
            }
        }

        private void LogInfo(string format, params object[] args)
        {
            if (MessageLogger != null)
            {
                MessageLogger(format, args);
            }
        }

        #endregion Logging Helpers
        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
