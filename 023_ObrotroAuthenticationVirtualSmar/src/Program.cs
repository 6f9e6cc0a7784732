/*
 * Runs a single-instance agent loop that asks a VirtualSmartcardAgent to sync certificates for as
 * long as configuration keeps the feature enabled. Between passes it waits on a shutdown event and
 * a sync-now event. Desktop lock callbacks update a shared desktop-active flag, and on a change
 * from inactive to active they request an immediate sync. A session-ending handler shuts down
 * managed certificates and sets the shutdown event, which the loop checks after every wait. Main
 * creates both events before registering the handlers that Set them.
 */
using Obrotro.Authentication.VirtualSmartcard.Agent;
using System;
using System.Threading;
using Microsoft.Win32;
using Trace = Obrotro.Authentication.UserCredentialServices.Tracing.SecurityLoggingBase<Obrotro.Authentication.VirtualSmartcard.Agent.CdfModule>;

namespace Obrotro.Authentication.VirtualSmartcard
{
    public static class Program
    {
        private static VirtualSmartcardAgent _agent;

        /// <summary>
        /// The Local\ prefix scopes this named event to the current session namespace, so the
        /// single-instance check is per session.
        /// </summary>
        private const string ShutdownNotificationEventName = @"Local\ObrotroVirtualSmartcardAgentStopEvent";
        private static readonly object DesktopLockLock = new object();
        private static DesktopLockDetection _desktopLockDetection;
        /// <summary>
        /// Read and written only through IsDesktopActive, which takes DesktopLockLock for each
        /// access.
        /// </summary>
        private static bool _isDesktopActive;
        public static void Main(string[] args)
        {
            int syncIntervalMinutes = 0;
            int checkForNewClientCertInterval = 0;

            // Auto-reset, so each Set releases one wait and then clears itself; one sync request
            // causes one early pass.
            using (_syncCertificatesNow = new EventWaitHandle(false, EventResetMode.AutoReset))
            {
                // Starting active means the first pass that reports changes uses
                // syncIntervalMinutes.
                IsDesktopActive = true;
                bool runningFirstInstance;
                // runningFirstInstance is false when the named event already existed, and the
                // method returns before any handler is registered.
                using (_shutDownEvent = new EventWaitHandle(false, EventResetMode.ManualReset, ShutdownNotificationEventName, out runningFirstInstance))
                {
                    if (!runningFirstInstance)
                    {
                        Trace.TraceInformation("Obrotro Virtual Smart Card - Another instance is already running. Exiting...");
                        return;
                    }
                    AddSessionEndingHandler();
                    try
                    {
                        _desktopLockDetection = new DesktopLockDetection();
                        _desktopLockDetection.Start(OnDesktopLockEvent);
                        _agent = new VirtualSmartcardAgent();
                        try
                        {
                            while (Configuration.IsVirtualSmartcardEnabled())
                            {
                                bool certificatesChanged = _agent.SyncCertificates();

                                Configuration.GetSyncIntervalMinutes(out syncIntervalMinutes, out checkForNewClientCertInterval);
                                // For example, with syncIntervalMinutes 5 and
                                // checkForNewClientCertInterval 60, a changed sync on an active
                                // desktop waits 300000 ms. An unchanged sync or a locked desktop
                                // waits 3600000 ms.
                                int intervalMinutes = (certificatesChanged && IsDesktopActive) ? syncIntervalMinutes : checkForNewClientCertInterval;
                                int timeoutMilliseconds = 60000 * intervalMinutes;

                                Trace.TraceInformation("Obrotro Virtual Smart Card Agent: waiting for event or {0} minutes", intervalMinutes);

                                // The returned index is only logged. Shutdown is detected
                                // separately below, because the wait can also end on a timeout or
                                // a sync request.
                                int waitResult = WaitHandle.WaitAny(new WaitHandle[] { _shutDownEvent, _syncCertificatesNow }, timeoutMilliseconds);

                                Trace.TraceInformation("Obrotro Virtual Smart Card Agent: waitResult = {0}", waitResult);

                                // A zero timeout tests without blocking. The manual-reset event
                                // stays signaled, so shutdown is seen whichever handle ended the
                                // wait.
                                if (_shutDownEvent.WaitOne(0))
                                {
                                    Trace.TraceInformation("Obrotro Virtual Smart Card - ShutDownEvent triggered. Exiting...");
                                    break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception ends the loop, but agent shutdown and lock detection
                            // stop still run after the catch.
                            Trace.TraceError("Main loop exited: {0}", ex);
                        }
                        _agent.Shutdown();
                        _desktopLockDetection.Stop();
                    }
                    finally
                    {
                        // Runs even if constructing the agent or lock detection throws.
                        RemoveSessionEndingHandler();
                    }
                }
                Trace.TraceInformation("Obrotro Virtual Smart Card -- Exited");
            }
        }

        private static void AddSessionEndingHandler()
        {
            try
            {
                SystemEvents.SessionEnding += HandleLogoff;
            }
            catch (Exception)
            {
                Trace.TraceError("Could not add SessionEnding handler");
            }
        }

        private static void RemoveSessionEndingHandler()
        {
            try
            {
                SystemEvents.SessionEnding -= HandleLogoff;
            }
            catch (Exception)
            {
                Trace.TraceError("Could not remove SessionEnding handler");
            }
        }

        public static void OnDesktopLockEvent(int sessionId, DesktopLockDetection.SessionEvent sessionEvent)
        {
            Trace.TraceInformation("OnDesktopLockEvent [Session Id: {0}] [Event: {1}]", sessionId, sessionEvent);
            bool currentIsDesktopActive = IsDesktopActive;
            // Only Unlock and Connect count as active; every other event, including Lock, marks
            // the desktop inactive.
            var newIsDesktopActive = sessionEvent == DesktopLockDetection.SessionEvent.Unlock ||
                                     sessionEvent == DesktopLockDetection.SessionEvent.Connect;
            IsDesktopActive = newIsDesktopActive;
            
            if (sessionEvent == DesktopLockDetection.SessionEvent.Lock && Configuration.IsVirtualSmartcardDisconnectOnLock())
            {
                Trace.TraceInformation("OnDesktopLockEvent Disconnecting locked session [Session Id: {0}]", sessionId);
                _desktopLockDetection.DisconnectSession(sessionId);
            }

            // Fires only on a change from inactive to active, so a repeated Unlock does not queue
            // another sync.
            if (newIsDesktopActive != currentIsDesktopActive && newIsDesktopActive)
            {
                Trace.TraceInformation("OnDesktopLockEvent sync now [Session Id: {0}]", sessionId);
                _syncCertificatesNow.Set();
            }
        }
        public static void HandleLogoff(object sender, SessionEndingEventArgs e)
        {
            try
            {
                Trace.TraceInformation("HandleLogoffEvent starting");
                // If ShutDown throws, the shutdown event is not set, and the error is only logged.
                ManagedCertificates.ShutDown();
                _shutDownEvent.Set();
                Trace.TraceInformation("HandleLogoffEvent ending");
            }
            catch (Exception ex)
            {
                Trace.TraceInformation("HandleLogoffEvent() -- ERROR {0}", ex);
            }
        }
        private static bool IsDesktopActive
        {
            get
            {
                lock (DesktopLockLock)
                {
                    return _isDesktopActive;
                }
            }
            set
            {
                Trace.TraceInformation("IsDesktopActive: [{0}]", value);
                lock (DesktopLockLock)
                {
                    _isDesktopActive = value;
                }
            }
        }

        private static EventWaitHandle _syncCertificatesNow;

        private static EventWaitHandle _shutDownEvent;
    }
}
