namespace Obrotro.Monitor.Common
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// A queue where items can be added without duplication and dequeued without wait.
    /// Items to be added are grouped by ItemType and none of the items are actually queued
    /// until dequeue. This method is being used to manage host and VM polling requests.
    /// </summary>
    public class VirtualSitePollingQueue : IDisposable
    {
        // Queue to store
        private readonly object _queueLock = new object();
        private readonly Queue<PollingRequestItem> _itemQueue = new Queue<PollingRequestItem>();
        private readonly ManualResetEventSlim _newDataEvent = new ManualResetEventSlim(false);

        /// <summary>
        /// The constructor.
        /// </summary>
        public VirtualSitePollingQueue()
        {
            // The field initializers have already run; these lines replace those objects with new
            // ones.
            _queueLock = new object();
            _itemQueue = new Queue<PollingRequestItem>();
            _newDataEvent = new ManualResetEventSlim(false);
        }

        public int Count
        {
            // Read without the lock, so the count is only approximate.
            get { return _itemQueue.Count; }
        }

        /// <summary>
        /// Add a handful of item IDs (as strings) to the polling queue.
        /// </summary>
        /// <typeparam name="T">Type of item being added (will be compared to Type.GetType for queue function)</typeparam>
        /// <param name="itemIds">IDs to be polled. NOTE: Null indicates a request for all items of a given type</param>
        /// <returns>Count of actual queued items (coalesced from queue and newly added)</returns>
        public int AddToQueue<T>(string[] itemIds)
        {
            return AddToQueue(typeof(T), itemIds);
        }

        /// <summary>
        ///  Adds individual item ids to the polling queue.
        /// </summary>
        /// <param name="type">The Type of item being added</param>
        /// <param name="itemIds">IDs to be polled. NOTE: Null value indicates a request for all items of a given type</param>
        /// <returns>Count of actual queued items (coalesced from queue and newly added)</returns>
        public int AddToQueue(Type type, string[] itemIds)
        {
            return Enqueue(type, itemIds);
        }

        /// <summary>
        /// Gets the next request
        /// </summary>
        /// <param name="cancellationToken">Used for cancellation</param>
        public PollingRequestItem GetNextRequest(CancellationToken cancellationToken)
        {
            return Dequeue(cancellationToken);
        }

        #region Private Methods

        private int Enqueue(Type type, string[] itemIds)
        {
            // Always enqueue within lock protecting the queue itself.
            // This routine will add the new item to the queue or coalesce
            // with similar existing queue item.
            lock (_queueLock)
            {
                // NOTE: Calls to this function are null if caller wants all items of a given type for polling.
                // If we queue another specific request, we'd better promote to a "give me all"
                PollingRequestItem queuedRequest = _itemQueue.FirstOrDefault(item => item.ItemType == type);
                if (queuedRequest != null)
                {
                    // Coalesce with existing pending request if possible. If either are null
                    // then we need to "promote" the request to a "refresh all" request.
                    if (itemIds == null || queuedRequest.ItemIds == null)
                        queuedRequest.ItemIds = null;
                    else
                    {
                        // Example: pending {"h1"} plus new {"h1","h2"} gives {"h1","h2"}, in
                        // first-seen order.
                        var combinedIds = queuedRequest.ItemIds.Concat(itemIds);
                        queuedRequest.ItemIds = combinedIds.Distinct().ToArray();
                    }
                }
                else
                {
                    var request = new PollingRequestItem(type, itemIds);
                    _itemQueue.Enqueue(request);
                }
            } // lock(_queue)

            // Signal loop that may be waiting for items to dequeue
            _newDataEvent.Set();

            // Read outside the lock, so concurrent calls may already be counted.
            return _itemQueue.Count;
        }

        /// <summary>
        /// Returns null when cancelled, when disposed or when another consumer emptied the queue
        /// first.
        /// </summary>
        private PollingRequestItem Dequeue(CancellationToken cancellationToken)
        {
            bool cancelled = false;

            PollingRequestItem queuedItem = null;
            try
            {
                _newDataEvent.Wait(cancellationToken);
            }
            catch (ObjectDisposedException)
            {
                // If dispose happens while another thread is working within
                // _newDataEvent.Wait, then it may throw. Catch and TraceMsg this. 
                cancelled = true;
            }
            catch (OperationCanceledException)
            {
                // Just act as if we were cancelled
                cancelled = true;
            }

            if (!cancelled)
            {
                // Make sure we don't get thrown off by a parallel dequeue
                // NOTE: Items may be added here and we will see them (prior to
                // lock release) OR they will release _newDataEvent and we'll be
                // resumed from the wait (if they acquire _queueLock first).
                lock (_queueLock)
                {
                    if (_itemQueue.Count > 0)
                    {
                        queuedItem = _itemQueue.Dequeue();
                        if (_itemQueue.Count == 0)
                        {
                            // Reset only when the queue is empty, so the remaining items are
                            // returned without waiting.
                            _newDataEvent.Reset();
                        }
                    }
                    else
                    {
                        _newDataEvent.Reset();
                    }
                }
            }

            return queuedItem;
        }
        #endregion Private Methods

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // After this, Enqueue's Set throws ObjectDisposedException; Dequeue turns the same
                // exception into a null result.
                _newDataEvent.Dispose();
            }
        }
    }
}
