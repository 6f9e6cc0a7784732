using System;
using System.Collections.Generic;
using System.Threading;
using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Diagnostics.Contracts;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Pipeline.BaseClasses;
using Obrotro.Monitor.Repository;

namespace Obrotro.Monitor.Pipeline.Sinks
{
    /// <summary>
    /// The sink at the end of a pipeline responsible for persisting data, removing the need for anything further up the call stack to deal with errors causes by taking too long
    /// to persist data.
    /// </summary>
    public class DataPersistenceSink : Sink, IDisposable
    {
        /// <summary>
        /// Default name for this object.
        /// </summary>
        private const string DefaultDataSinkName = "Persistence Sink";

        #region Fields

        private List<IDataContainer> _dataQueue;
        private readonly object _queueLock = new object();
        private readonly EventWaitHandle _newDataEvent;
        private readonly EventWaitHandle _exitEvent;
        private Thread _dataProcessingThread;
        private bool _disposed = false;

        #endregion

        #region Constructors

        public DataPersistenceSink()
        {
            Name = DefaultDataSinkName;
            _dataQueue = new List<IDataContainer>();
            _newDataEvent = new ManualResetEvent(false);
            _exitEvent = new ManualResetEvent(false);
            var virtualSiteId = VirtualSiteManager.Initialized ? MonitorVirtualSiteContextBase.MonitorVirtualSiteId : Guid.Empty;
            // The site id is read here on the creating thread and captured, because the worker
            // thread cannot see the caller's context; Guid.Empty when no virtual site manager is
            // initialized.
            _dataProcessingThread = new Thread(() => ProcessDataWorker(virtualSiteId));
            _dataProcessingThread.Start();
        }

        #endregion

        #region Dispose Methods

        /// <summary>
        /// Tear down the object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Processes an event and adds it to the queue for processing.
        /// </summary>
        /// <param name="sender">Source of the event, ignored.</param>
        /// <param name="payload">Data to sink.</param>
        protected override void OnEvent(object sender, IDataContainer payload)
        {
            lock (_queueLock)
            {
                _dataQueue.Add(payload);
                _newDataEvent.Set();
            }
        }

        /// <summary>
        /// A thread worker for processing the incoming data queue.
        /// </summary>
        private void ProcessDataWorker(Guid virtualSiteId)
        {
            var running = true;
            var waitHandles = new WaitHandle[2] { _newDataEvent, _exitEvent};
            List<IDataContainer> toProcess = null;

            while (running)
            {
                int index;
                try
                {
                    index = WaitHandle.WaitAny(waitHandles);
                }
                catch (ObjectDisposedException)
                {
                    // Dispose closed the events while this worker waited on them: the sink has ended.
                    break;
                }

                // The exit event wins over pending data when both are signalled, so items still
                // queued at disposal are not persisted.
                if (waitHandles[index] == _exitEvent)
                {
                    running = false;
                    continue;
                }

                if (VirtualSiteManager.Initialized)
                {
                    // Process result should call Database. For the thread to select the right database and connection string, set the cached VirtualSiteContext.MonitorVirtualSiteId
                    MonitorVirtualSiteContextBase.MonitorVirtualSiteId = virtualSiteId;
                }
                // Count is read outside the lock, so the traced size is approximate.
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("processing payload from queue size={0}", _dataQueue.Count);

                //
                // Check queue for work, if any, swap in a new queue and take the current one for processing.
                //
                lock (_queueLock)
                {
                    if (_dataQueue.Count > 0)
                    {
                        // Swapping in a fresh list under the lock lets producers keep adding while
                        // this batch is persisted outside the lock, so a slow repository never
                        // blocks OnEvent.
                        toProcess = Interlocked.Exchange(ref _dataQueue, new List<IDataContainer>());
                        try
                        {
                            // Reset happens under the same lock as Add and Set, so a payload added
                            // after the swap always re-signals and is not lost.
                            _newDataEvent.Reset();
                        }
                        catch (ObjectDisposedException)
                        {
                            // Dispose can close the event between the wait and the reset; the
                            // worker stops without processing the batch it just took.
                            running = false;
                        }
                    }
                }

                if (running && toProcess != null)
                {
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Process payloads = {0}", toProcess.Count);
                    foreach (var container in toProcess)
                    {
                        try
                        {
                            ProcessPayload(container);
                        }
                        catch (Exception e)
                        {
                            // One failing item is reported and logged but does not stop the rest
                            // of the batch or the worker thread.
                            TypeResolver<IMonitorEvents>.Instance.RaiseDataPersistenceError(container.ProviderName, container.PipelineName, e.ToString());
                            StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("High level exception caught while attempting to sink results. {0}", e.ToString());
                        }
                    }

                    // Cleared so a later wake with an empty queue does not process the same batch
                    // again.
                    toProcess = null;
                }
            }
        }

        /// <summary>
        /// Processes a set of data that is passed down the processing pipeline
        /// </summary>
        /// <param name="payload"></param>
        private void ProcessPayload(IDataContainer payload)
        {
            Contract.Requires<ArgumentNullException>(payload != null, "payload at sink should not be null");

            // Payloads that are not repository data are accepted and silently dropped.
            var repData = payload as IRepositoryData;

            if (repData != null)
            {
                repData.SendToRepository();
            }
        }

        /// <summary>
        /// Tear down the object.
        /// </summary>
        /// <param name="disposing">Indicates if managed object should be disposed of.</param>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Both events are set before disposal so a worker blocked in WaitAny wakes;
                    // the exit event is set first so it is seen as the reason.
                    _exitEvent.Set();
                    _exitEvent.Dispose();
                    _newDataEvent.Set();
                    _newDataEvent.Dispose();
                }
                // Guards against double disposal; the worker thread is not joined, so it may still
                // be finishing a batch after Dispose returns.
                _disposed = true;
            }
        }
        #endregion
    }
}
