using Obrotro.Monitor.Common;
using Obrotro.Monitor.Pipeline.BaseClasses;
using System;
using System.Collections.ObjectModel;

namespace Obrotro.Monitor.Pipeline.Providers
{
    /// <summary>
    /// A managing container for the events from the ETW Listener. This class contains some level of behavior to control
    /// how the internal order events are processed.  One setting is for the time to wait before processing events across 
    /// that are not full.  The second is the maximum items allow before processing.
    /// </summary>
    public class VdaEventListener : MultithreadedCollectionQueue<EventPayload>
    {
        /// <summary>
        /// Batches ETW payloads and passes them to the provider once a batch fills or the check
        /// period elapses.
        /// </summary>
        private VdaEventProvider _vdaEventProvider;
        private bool _listening;
        
        public VdaEventListener(VdaEventProvider eventProvider, Logger messageLogger, Logger errorLogger)
        {
            EventProvider = eventProvider;
            MessageLogger = messageLogger;
            ErrorLogger = errorLogger;
        }

        /// <summary>
        /// Contains the provider for results in this class.  Checks the settings of the queue and sets some internal
        /// parameters based on it.
        /// </summary>
        public VdaEventProvider EventProvider
        {
            get
            {
                return _vdaEventProvider;
            }
            // A null provider throws here. Values of zero or less keep the queue's own defaults;
            // OutQueueTimeout is in seconds, so 30 gives a 30 second check period.
            set
            {
                _vdaEventProvider = value;
                if (_vdaEventProvider.OutQueueTimeout > 0)
                {
                    CheckPeriod = new TimeSpan(0, 0, 0, _vdaEventProvider.OutQueueTimeout);
                }
                if (_vdaEventProvider.MaxOutCollectionSize > 0)
                {
                    MaxQueueItemsBeforeProcessing = _vdaEventProvider.MaxOutCollectionSize;
                }
            }
        }

        /// <summary>
        /// The delegate for the ETW listener to attempt to add items to the queue
        /// </summary>
        /// <param name="payload"></param>
        public void Add(EventPayload payload)
        {
            // Events that arrive while not listening are dropped, not buffered.
            if (_listening)
            {
                AddToQueue(payload);
            }
        }

        /// <summary>
        /// Instructs the ETW listener to begin enqueing events. If this method is pulled
        /// the events at the ETW listener will be discarded.
        /// </summary>
        public void StartListener()
        {
            _listening = true;
        }

        /// <summary>
        /// Instructs the ETW listener to stop enqueing events.
        /// </summary>
        public void StopListener()
        {
            _listening = false;
        }

        /// <summary>
        /// This is the actual method called by the base container that is how events are passed out of this object.
        /// </summary>
        /// <param name="data"></param>
        protected override void ProcessData(Collection<EventPayload> data)
        {
            // A null provider means processed batches are discarded.
            if (EventProvider != null)
            {
                EventProvider.ProcessNewData(data);
            }
        }
    }
}
