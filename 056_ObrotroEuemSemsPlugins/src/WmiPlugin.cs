/*
 * Passes SEMS metric events on to WMI. Initialize stores the publisher, creates a default event
 * launcher and metric repository when none were assigned, and registers one handler for each event
 * type. Each handler fetches the session's stored metric object of its own type from the
 * repository, overwrites its fields from the event, writes it back, and then fires an
 * Obrotro_Euem_Updated notification with the session ID and update type. Dispose unregisters the
 * same handler instances and drops the publisher. Null numbers and dates on events are stored as 0
 * or a default DateTime.
 */
using System;
using Obrotro.Diagnostics;
using Obrotro.Euem.Sems.Library;
using Obrotro.Euem.Sems.Library.MetricsPublishing;
using Obrotro.Euem.Sems.Plugins.Wmi;
using Obrotro.Euem.Sems.Plugins.Support;
using Microsoft.Win32;
using System.Configuration.Install;

namespace Obrotro.Euem.Sems.Plugins
{
    /// <summary>
    /// Publishes EUEM metrics to be consumable via WMI.
    /// </summary>
    public class WmiPlugin : ISemsPublishPlugin, IDisposable
    {
        /// <summary>
        /// Set by Initialize and cleared by Dispose. While it is non-null, the nine handlers are
        /// registered with it.
        /// </summary>
        private ISemsMetricsPublisher publisher;
        /// <summary>
        /// The handler delegates are created once in the constructor, so Unregister in Dispose
        /// receives the very same instances that Initialize passed to Register.
        /// </summary>
        private readonly EventHandler<SemsRoundtripEventArgs> roundtrip_handler;
        private readonly EventHandler<SemsClientConnectionEventArgs> clientconnect_handler;
        private readonly EventHandler<SemsClientDisconnectionEventArgs> clientdisconnect_handler;
        private readonly EventHandler<SemsSessionTerminationEventArgs> sessionterminate_handler;
        private readonly EventHandler<SemsAutoreconnectEventArgs> autoreconnect_handler;
        private readonly EventHandler<SemsClientStartupTimesEventArgs> clientstartuptimes_handler;
        private readonly EventHandler<SemsServerStartupTimesEventArgs> serverstartuptimes_handler;
        private readonly EventHandler<SemsUnresponsiveApplicationEventArgs> unresponsiveapps_handler;
        private readonly EventHandler<SemsApplicationLaunchEventArgs> applicationlaunch_handler;
        private IWMIEventLauncher _EventLauncher;
        private IWmiMetricRepository _repository;

        /// <summary>
        /// Either property may be assigned before Initialize to supply another implementation.
        /// Initialize creates WMIHelper or WmiMetricRepository only when the value is still null.
        /// </summary>
        public IWMIEventLauncher EventLauncher { get { return _EventLauncher; } set { _EventLauncher = value; } }
        public IWmiMetricRepository Repository { get { return _repository; } set { _repository = value; } }

        public WmiPlugin()
        {
            this.roundtrip_handler = this.SemsRoundtripEvent;
            this.clientconnect_handler = this.SemsClientConnectionEvent;
            this.clientdisconnect_handler = this.SemsClientDisconnectionEvent;
            this.sessionterminate_handler = this.SemsSessionTerminationEvent;
            this.autoreconnect_handler = this.SemsAutoreconnectEvent;
            this.clientstartuptimes_handler = this.SemsClientStartupTimesEvent;
            this.serverstartuptimes_handler = this.SemsServerStartupTimesEvent;
            this.unresponsiveapps_handler = this.SemsUnresponsiveApplicationEvent;
            this.applicationlaunch_handler = this.SemsApplicationLaunchEvent;
        }

        /// <summary>
        /// Must run before any event is handled, because the handlers use Repository and
        /// EventLauncher without null checks. Those two are only guaranteed non-null once this
        /// method has filled them in.
        /// </summary>
        public void Initialize(ISemsMetricsPublisher publisher, ISemsRegistryAccessor config)
        {
            this.publisher = publisher;


            if (this.EventLauncher == null)
            {
                this.EventLauncher = new WMIHelper();
            }

            if (this.Repository == null)
            {
                this.Repository = new WmiMetricRepository();
            }

            // Registration comes after the defaults are in place, so the publisher cannot call a
            // handler while Repository or EventLauncher is still null.
            publisher.Register<SemsRoundtripEventArgs>(this.roundtrip_handler);
            publisher.Register<SemsClientConnectionEventArgs>(this.clientconnect_handler);
            publisher.Register<SemsClientDisconnectionEventArgs>(this.clientdisconnect_handler);
            publisher.Register<SemsSessionTerminationEventArgs>(this.sessionterminate_handler);
            publisher.Register<SemsAutoreconnectEventArgs>(this.autoreconnect_handler);
            publisher.Register<SemsClientStartupTimesEventArgs>(this.clientstartuptimes_handler);
            publisher.Register<SemsServerStartupTimesEventArgs>(this.serverstartuptimes_handler);
            publisher.Register<SemsUnresponsiveApplicationEventArgs>(this.unresponsiveapps_handler);
            publisher.Register<SemsApplicationLaunchEventArgs>(this.applicationlaunch_handler);

            
        }

        #region IDisposable Support

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Unregisters all nine handlers only when a publisher is held and then clears the field,
        /// so a second Dispose call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (null != this.publisher)
            {
                this.publisher.Unregister<SemsRoundtripEventArgs>(this.roundtrip_handler);
                this.publisher.Unregister<SemsClientConnectionEventArgs>(this.clientconnect_handler);
                this.publisher.Unregister<SemsClientDisconnectionEventArgs>(this.clientdisconnect_handler);
                this.publisher.Unregister<SemsSessionTerminationEventArgs>(this.sessionterminate_handler);
                this.publisher.Unregister<SemsAutoreconnectEventArgs>(this.autoreconnect_handler);
                this.publisher.Unregister<SemsClientStartupTimesEventArgs>(this.clientstartuptimes_handler);
                this.publisher.Unregister<SemsServerStartupTimesEventArgs>(this.serverstartuptimes_handler);
                this.publisher.Unregister<SemsUnresponsiveApplicationEventArgs>(this.unresponsiveapps_handler);
                this.publisher.Unregister<SemsApplicationLaunchEventArgs>(this.applicationlaunch_handler);
                this.publisher = null;
            }
        }

        #endregion

        /// <summary>
        /// Nullable durations, latency and roundtrip time go through NullableIntToUint, so null or
        /// negative values are stored as 0. The four bandwidth values are copied unchanged.
        /// </summary>
        internal void SemsRoundtripEvent(object source, SemsRoundtripEventArgs evt)
        {
            var roundTrip = Repository.GetSessionMetric<Obrotro_Euem_RoundTrip>(evt.SessionId);
            roundTrip.FirstDrawRoundtripDuration =
                NullableIntToUint(evt.FrameFirstDrawDuration);
            roundTrip.FrameCutRoundtripDuration =
                NullableIntToUint(evt.FrameCutDuration);
            roundTrip.FrameSendRoundtripDuration =
                NullableIntToUint(evt.FrameSendDuration);
            roundTrip.InputBandwidthAvailable = evt.InputBandwidthAvailable;
            roundTrip.InputBandwidthUsed = evt.InputBandwidthUsed;
            roundTrip.NetworkLatency = NullableIntToUint(evt.NetworkLatencyInMS);
            roundTrip.OutputBandwidthAvailable = evt.OutputBandwidthAvailable;
            roundTrip.OutputBandwidthUsed = evt.OutputBandwidthUsed;
            roundTrip.RoundtripTime = NullableIntToUint(evt.RoundtripTimeInMS);
            roundTrip.Timestamp = evt.Timestamp;
            roundTrip.TriggerRoundtripDuration = NullableIntToUint(evt.FrameEuemTriggerDuration);
            roundTrip.WDTriggerRoundtripDuration = NullableIntToUint(evt.FrameWdTriggerDuration);

            // The metric object is written back to the repository before the Updated notification
            // is fired, and every handler follows this order.
            Repository.UpdateSessionMetric(roundTrip);

            FireWmiEvent(evt.SessionId, EuemUpdateType.RoundTrip);
        }

        /// <summary>
        /// Copies the connection details, including the passthrough session ID and timestamp, onto
        /// the session's ClientConnect record without conversion. The event's ClientMachineAddress
        /// is stored as ClientMachineIP.
        /// </summary>
        internal void SemsClientConnectionEvent(object source, SemsClientConnectionEventArgs evt)
        {
            var connect = Repository.GetSessionMetric<Obrotro_Euem_ClientConnect>(evt.SessionId);

            connect.ClientMachineIP = evt.ClientMachineAddress;
            connect.ClientMachineName = evt.ClientMachineName;
            connect.EUEMVersion = evt.EuemVersion;
            connect.PassthroughClientSessionId =
                evt.PassthroughClientSessionId;
            connect.PassthroughClientSessionTimestamp =
                evt.PassthroughClientSessionTimestamp;
            connect.Timestamp = evt.Timestamp;
            connect.UserName = evt.UserName;
            connect.WinstationName = evt.WinstationName;

            Repository.UpdateSessionMetric(connect);

            FireWmiEvent(evt.SessionId, EuemUpdateType.ClientConnect);
        }

        internal void SemsClientDisconnectionEvent(object source, SemsClientDisconnectionEventArgs evt)
        {
            var disconnect = Repository.GetSessionMetric<Obrotro_Euem_ClientDisconnect>(evt.SessionId);
            disconnect.Timestamp = evt.Timestamp;
            disconnect.UserName = evt.UserName;
            disconnect.WinstationName = evt.WinstationName;

            Repository.UpdateSessionMetric(disconnect);

            FireWmiEvent(evt.SessionId, EuemUpdateType.ClientDisconnect);
        }

        internal void SemsSessionTerminationEvent(object source, SemsSessionTerminationEventArgs evt)
        {
            // The terminate record is stored first. PurgeSessionMetrics is then called for the
            // session, and only after that is the SessionTerminate notification fired.
            var terminate = Repository.GetSessionMetric<Obrotro_Euem_SessionTerminate>(evt.SessionId);
            terminate.Timestamp = evt.Timestamp;

            Repository.UpdateSessionMetric(terminate);
            Repository.PurgeSessionMetrics(evt.SessionId);

            FireWmiEvent(evt.SessionId, EuemUpdateType.SessionTerminate);
        }

        internal void SemsAutoreconnectEvent(object source, SemsAutoreconnectEventArgs evt)
        {
            // ReconnectCount and ReconnectType are copied as ints, without the uint conversion
            // used for round-trip values.
            var reconnect = Repository.GetSessionMetric<Obrotro_Euem_AutoReconnect>(evt.SessionId);
            reconnect.ReconnectCount = evt.ReconnectCount;
            reconnect.ReconnectType = evt.ReconnectType;
            reconnect.Timestamp = evt.Timestamp;

            Repository.UpdateSessionMetric(reconnect);

            FireWmiEvent(evt.SessionId, EuemUpdateType.AutoReconnect);
        }

        internal void SemsClientStartupTimesEvent(object source, SemsClientStartupTimesEventArgs evt)
        {
            var startup = Repository.GetSessionMetric<Obrotro_Euem_ClientStartup>(evt.SessionId);
            // Every nullable duration falls back to 0 when null. The two nullable timestamps fall
            // back to a default DateTime: Sctw is stored as WfIcaTimestamp and Sctm as
            // ClientSendTimestamp.
            startup.AECD = evt.Aecd ?? 0;
            startup.ApplicationName = evt.ApplicationName;
            startup.BUCC = evt.Bucc ?? 0;
            startup.CFDCD = evt.Cfdcd ?? 0;
            startup.COCD = evt.Cocd ?? 0;
            startup.IFDCD = evt.Ifdcd ?? 0;
            startup.IsSharedSession = evt.IsSharedSession;
            startup.LaunchType = evt.LaunchType;
            startup.LPWD = evt.Lpwd ?? 0;
            startup.NRCD = evt.Nrcd ?? 0;
            startup.NRWD = evt.Nrwd ?? 0;
            startup.RECD = evt.Recd ?? 0;
            startup.REWD = evt.Rewd ?? 0;
            startup.SCCD = evt.Sccd ?? 0;
            startup.SCD = evt.Scd ?? 0;
            startup.SLCD = evt.Slcd ?? 0;
            startup.Timestamp = evt.Timestamp;
            startup.TRWD = evt.Trwd ?? 0;
            startup.WfIcaTimestamp = evt.Sctw ?? new DateTime();
            startup.ClientSendTimestamp = evt.Sctm ?? new DateTime();

            Repository.UpdateSessionMetric(startup);

            FireWmiEvent(evt.SessionId, EuemUpdateType.ClientStartup);
        }

        internal void SemsServerStartupTimesEvent(object source, SemsServerStartupTimesEventArgs evt)
        {
            var startup = Repository.GetSessionMetric<Obrotro_Euem_ServerStartup>(evt.SessionId);
            // Each nullable value becomes 0 when null and is then cast to uint. StartTime and
            // EndTime become a default DateTime when null, and the event's Lsesd is stored in
            // LESD.
            startup.CASD = (uint)(evt.Casd ?? 0);
            startup.CONSD = (uint)(evt.Consd ?? 0);
            startup.COSD = (uint)(evt.Cosd ?? 0);
            startup.DMSD = (uint)(evt.Dmsd ?? 0);
            startup.EndTime = evt.EndTime ?? new DateTime();
            startup.LESD = (uint)(evt.Lsesd ?? 0);
            startup.PCSD = (uint)(evt.Pcsd ?? 0);
            startup.PLSD = (uint)(evt.Plsd ?? 0);
            startup.PNCOSD = (uint)(evt.Pncosd ?? 0);
            startup.SCSD = (uint)(evt.Scsd ?? 0);
            startup.SSSD = (uint)(evt.Sssd ?? 0);
            startup.StartTime = evt.StartTime ?? new DateTime();
            startup.Timestamp = evt.Timestamp;

            Repository.UpdateSessionMetric(startup);

            FireWmiEvent(evt.SessionId, EuemUpdateType.ServerStartup);
        }

        internal void SemsApplicationLaunchEvent(object source, SemsApplicationLaunchEventArgs evt)
        {
            var launch = Repository.GetSessionMetric<Obrotro_Euem_ApplicationLaunch>(evt.SessionId);
            // CreateProcessTime and LaunchRequestTime are nullable on the event and become a
            // default DateTime when null. IdleDetectedTime, LaunchId and ProcessId are assigned
            // directly.
            launch.CreateProcessTime = evt.CreateProcessTime ?? new DateTime();
            launch.IdleDetectedTime = evt.IdleDetectedTime;
            launch.LaunchId = evt.LaunchId;
            launch.LaunchRequestTime = evt.LaunchRequestTime ?? new DateTime();
            launch.ProcId = evt.ProcessId;
            launch.ProcessPath = evt.ProcessPath;
            launch.PublishedApplicationName = evt.PublishedApplicationName;
            launch.Timestamp = evt.Timestamp;

            Repository.UpdateSessionMetric(launch);
            FireWmiEvent(evt.SessionId, EuemUpdateType.ApplicationLaunch);
        }

        internal void SemsUnresponsiveApplicationEvent(object source, SemsUnresponsiveApplicationEventArgs evt)
        {
            var unresponsive = Repository.GetSessionMetric<Obrotro_Euem_UnresponsiveApplication>(evt.SessionId);
            // Joins the process paths with ';' and adds no trailing separator. For example,
            // "a.exe" and "b.exe" give "a.exe;b.exe", and an empty sequence gives an empty string.
            var paths = new System.Text.StringBuilder();
            foreach (var pth in evt.ProcessPaths)
            {
                if (paths.Length > 0)
                {
                    paths.Append(';');
                }
                paths.Append(pth);
            }
            unresponsive.ProcessPaths = paths.ToString();
            unresponsive.Timestamp = evt.Timestamp;
            // The state is stored as the text from its ToString, not as a number.
            unresponsive.UnresponsiveState = evt.State.ToString();
            unresponsive.WindowCookie = evt.WindowCookie;
            unresponsive.WindowTitle = evt.WindowTitle;

            Repository.UpdateSessionMetric(unresponsive);
            FireWmiEvent(evt.SessionId, EuemUpdateType.UnresponsiveApplication);

        }

        /// <summary>
        /// Builds a new Obrotro_Euem_Updated on each call with the session ID and the update type
        /// cast to uint, and hands it to EventLauncher.Fire.
        /// </summary>
        private void FireWmiEvent(uint sessionId, EuemUpdateType type)
        {
            var updated = new Obrotro_Euem_Updated();
            updated.SessionId = sessionId;
            updated.UpdateType = (uint)type;
            EventLauncher.Fire(updated);
        }

        /// <summary>
        /// Maps null to 0 and clamps negative values to 0 before the cast, so a negative int never
        /// wraps to a large uint. For example, -5 gives 0, null gives 0 and 42 gives 42.
        /// </summary>
        public uint NullableIntToUint(int? val)
        {
            if (val != null && val < 0)
            {
                return 0;
            }
            return (uint)(val ?? 0);
        }
    }
}
