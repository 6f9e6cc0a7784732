using Obrotro.Fma.Sdk.Utilities.Logging;

namespace Obrotro.Monitor.Pipeline.Providers
{
    using Obrotro.Monitor.Common;
    using Obrotro.Monitor.Common.Extensions;
    using Obrotro.Monitor.InterService;
    using Obrotro.Monitor.Logic;
    using Obrotro.Monitor.Repository;
    using Obrotro.Monitor.Repository.PollDefinitions;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Fma.Sdk.ServiceCommon;

    public class RalveVanPolledProvider : Provider
    {
        private const string RalveVanProviderName = "RalveVanPolledDataProvider";

        /// <summary>
        /// Never read or written after construction.
        /// </summary>
        private Dictionary<Type, string[]> _propertyDictionary;
        /// <summary>
        /// Determines whether StartDataMonitor() has already been called to launch the worker thread that
        /// gathers polled from RalveVan.
        /// </summary>
        /// <remarks>
        /// Guarded by StopTokenSourceRootLock
        /// </remarks>
        private CancellationTokenSource StopTokenSource { get; set; }
        private Task PollingTask { get; set; }

        /// <summary>
        /// Thread synchronizatio root to allow safely managing the lifetime-cycle of the worker thread (start/stop).
        /// </summary>
        /// <remarks>
        /// In theory, this worker thread provider can be used simultaneously by two different callers trying
        /// to start/stop it at the same time. Such a scenario could for example happen on a shutdown if
        /// the delegate doing the init work does not abort properly.
        /// The lock allows clean synchronization of the lifetime management.
        /// </remarks>
        private object StopTokenSourceRootLock = new object();

        /// <summary> Maximum time to wait for the actual polling to complete after a request is made to stop (cancel) polling. </summary>
        private static readonly TimeSpan MaxTaskCompletionWait = TimeSpan.FromSeconds(30);

        private VirtualSitePollingFactory virtualSitePollingFactory;

        public RalveVanPolledProvider()
        {
            Name = RalveVanProviderName;
            _propertyDictionary = new Dictionary<Type, string[]>();
        }

        public override void StartDataMonitor()
        {
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceEntryExit("StartDataMonitor called");
       
            // Test cancellatin on  existing worker thread, if any.
            if (StopTokenSource != null)
            {
                lock (StopTokenSourceRootLock)
                {
                    if (StopTokenSource != null)
                    {
                        // Another call to start data collection has already been made: detect if previous task thread is done (cancelled)
                        // or if it is still running.
                        // Every call must be processed: if last call did not make the worker thread stop, restart a new thread. It
                        // is better to have extra work that we can't guarantee the right state of the worker thread.
                        
                        StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("StartDataMonitor had been called before");
                        // A start after a stop waits up to 30 seconds for the old task. If it is
                        // still running, it is abandoned, and two loops may briefly run at once
                        // until it sees its own cancelled token.
                        if (StopTokenSource.IsCancellationRequested)
                        {
                            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("A request to stop RalveVanPolledProvider worker thread was detected");

                            // Wait for worker thread to finish.  Allow a certain amount of time to complete before abandoning it (not wait forever).
                            // The wait call can be interrupted if the worker thread abruptly terminates
                            bool previousThreadFinished = false;
                            try
                            {
                                previousThreadFinished = PollingTask.Wait(MaxTaskCompletionWait);
                            }
                            catch (ObjectDisposedException) 
                            {
                                // This shouldn't get hit as we lock on StopTokenSourceRootLock which is what is used to 
                                // handle the disposal.  But including this out of an abundance of caution.
                                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Previous RalveVanPolledProvider worker thread had already been disposed.");
                            }
                            catch (AggregateException ae)
                            {
                                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Aggregate exception caught while waiting on worker thread to finish. Details {0}", ae.ToString());
                            }

                            if (previousThreadFinished)
                            {
                                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Previous RalveVanPolledProvider worker thread stopped succesfully");
                            }
                            else
                            {
                                StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr(" RalveVanPolledProvider worker thread still busy. Abandoning it and creating a new one.");
                            }
                            // The old token source is dropped without being disposed.
                            StopTokenSource = null;
                        }
                        else
                        {
                            // A start while the loop is still running and not cancelled changes
                            // nothing.
                            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Ignoring redundant startDataCollection request");
                        }
                    }
                }
            }

            // Start a worker thread to process this request.
            if (StopTokenSource == null)
            {
                lock (StopTokenSourceRootLock)
                {

                    if (StopTokenSource == null)
                    {
                        // Ignore any call while the current request is still in progress
                        StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Processing valid startDataCollection request");
                        if (VirtualSiteManager.Initialized)
                        {
                            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("VirtualSitePollingFactory initialized.");
                            // Must exist before the task starts, because the loop uses it in
                            // virtual site mode.
                            virtualSitePollingFactory = new VirtualSitePollingFactory(VirtualSiteContext);
                        }
                        StopTokenSource = new CancellationTokenSource();
                        // The lambda reads StopTokenSource when the task runs, not when it is
                        // created; a later start that replaces the source could hand the old task
                        // the new token.
                        PollingTask = Task.Factory.StartNew(() => ProcessDataLoop(StopTokenSource.Token), StopTokenSource.Token);
                    }
                }
            }
        }

        public override void StopDataMonitor()
        {
            // Copied to a local so a concurrent null assignment cannot cause a null reference
            // between the check and Cancel. It only requests cancellation and does not wait.
            CancellationTokenSource stopTokenSource = StopTokenSource;
            if (stopTokenSource != null)
            {
                stopTokenSource.Cancel();
            }
        }

        private void ProcessDataLoop(CancellationToken stopToken)
        {
            if (VirtualSiteManager.Initialized)
            {
                // Sets the site id for this worker thread before any polling.
                MonitorVirtualSiteContextBase.MonitorVirtualSiteId = VirtualSiteContext.VirtualSiteId;
            }

            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Starting Polling Loop. Listening for poll requests.");

            while (!stopToken.IsCancellationRequested)
            {
                try
                {
                    // Blocks on the polling queue until a request arrives or the token is
                    // cancelled. Exceptions are logged and the loop continues, so one bad request
                    // never ends polling.
                    IDataContainer data = PollData(stopToken);
                    if (data != null)
                    {
                        SendData(data);
                    }
                }
                catch (Exception e)
                {
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("[UNEXPECTED EXCEPTION] An unexpected exception was caught while polling. Info: {0}", e.DetailedMessage());
                }
            }

            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Data Polling Loop Stopped.");
        }

        private IDataContainer PollData(CancellationToken stopToken)
        {
            RalveVanCollectedData data = null;

            // Break flow if there is no queued requests since polling involves I/O it is worthwhile
            // stopping the thread earlier if that's the case.
            PollingRequestItem pollRequest;
            // Returns null when nothing is queued or the wait was cancelled.
            if (VirtualSiteManager.Initialized)
            {
                pollRequest = ((VirtualSitePollingQueue)VirtualSiteContext.VirtualSitePollingQueue).GetNextRequest(stopToken);
            }
            else
            {
                pollRequest = PollingQueue.GetNextRequest(stopToken);
            }

            if (pollRequest != null)
            {
                MessageLogger("Poll request received for item of type: {0}", pollRequest.ItemType.Name);

                data = new RalveVanCollectedData(PipelineName, Name, VirtualSiteContext);

                var pollObject = Activator.CreateInstance(pollRequest.ItemType) as PollableType;
                if (pollObject != null)
                {
                    try
                    {
                        data.PollDate = DateTime.UtcNow;
                        IList<PollableType> polledObjects;
                        if (VirtualSiteManager.Initialized)
                        {
                            polledObjects = virtualSitePollingFactory.PollBrokerObjects(pollObject, pollRequest.ItemIds, stopToken);
                        }
                        else
                        {
                            polledObjects = PollingFactory.PollBrokerObjects(pollObject, pollRequest.ItemIds, stopToken);
                        }
                        // Null polled objects still yield a container with no objects, which is
                        // sent on regardless.
                        if (polledObjects != null)
                        {
                            data.PolledObjects = polledObjects;
                            data.PollType = pollRequest.ItemType;
                            MessageLogger("RalveVan Polled Data: Retrieved {0} entities.", data.PolledObjects == null ? 0 : data.PolledObjects.Count());
                        }
                        else
                        {
                            ErrorLogger("RalveVan Data Poller:  Don't know how to poll for items of type {0}", pollRequest.ItemType != null ? pollRequest.ItemType.Name : "null");
                        }
                    }
                    catch (Fma.Sdk.InterServiceManager.InitializationException ie)
                    {
                        // Re-add to the queue to reprocess later
                        if (VirtualSiteManager.Initialized)
                        {
                            ((VirtualSitePollingQueue)VirtualSiteContext.VirtualSitePollingQueue).AddToQueue(pollRequest.ItemType, pollRequest.ItemIds);
                        }
                        else
                        {
                            PollingQueue.AddToQueue(pollRequest.ItemType, pollRequest.ItemIds);
                        }
                        ErrorLogger("Unable to poll due to initialization exception, adding item back to polling queue: {0}", ie.ToString());
                    }
                    catch (Fma.Sdk.InterServiceManager.NoMatchingServiceInstanceException nmsie)
                    {
                        // Re-add to the queue to reprocess later
                        if (VirtualSiteManager.Initialized)
                        {
                            ((VirtualSitePollingQueue)VirtualSiteContext.VirtualSitePollingQueue).AddToQueue(pollRequest.ItemType, pollRequest.ItemIds);
                        }
                        else
                        {
                            PollingQueue.AddToQueue(pollRequest.ItemType, pollRequest.ItemIds);
                        }
                        ErrorLogger("Unable to poll the Broker. It may be offline or currently unavailable. Adding request item back to polling queue: {0}", nmsie.ToString());
                    }
                }
                else
                {
                    ErrorLogger("Activator.CreateInstance for item type {0} failed.", pollRequest.ItemType.Name);
                }
            }

            return data;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // Only the token source is disposed here; the polling task is left unwaited.
            if (StopTokenSource != null)
            {
                StopTokenSource.Dispose();
                StopTokenSource = null;
            }
        }
    }
}
