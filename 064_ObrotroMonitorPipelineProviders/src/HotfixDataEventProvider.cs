using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.HotfixInventory;
using Obrotro.Monitor.Pipeline.BaseClasses;
using Obrotro.Monitor.Pipeline.Payloads;
using Obrotro.Monitor.Repository;
using Obrotro.Fma.Sdk.ServiceCommon;

namespace Obrotro.Monitor.Pipeline.Providers
{
    /// <summary>
    /// Defines an event provider for Hotfix data monitoring.
    /// </summary>
    public class HotfixDataEventProvider : Provider, ILog
    {
        /// <summary>
        /// Also used as the provider name in every ControllerEventData sent.
        /// </summary>
        private const string HotfixDataEventProviderName = "HotfixDataEventProvider";
        /// <summary>
        /// Guards only StartDataMonitor; configuration callbacks and StopDataMonitor do not take
        /// this lock.
        /// </summary>
        private object _syncRoot = new object();

        private HotfixInformation _hotfixInfo;
        private bool _disposed;
        private bool _isCollecting;
        private bool _startWasCalled;

        /// <summary>
        /// Constructor for an HotfixData event provider.
        /// </summary>
        public HotfixDataEventProvider()
        {
            Name = HotfixDataEventProviderName;
            _isCollecting = false;
        }

        /// <summary>
        /// Start registry monitoring and attempt to send data change events.
        /// </summary>
        public override void StartDataMonitor()
        {
            lock (_syncRoot)
            {
                // Built once and reused across start and stop cycles; the change handler is
                // attached only here, so it is never added twice.
                if (_hotfixInfo == null)
                {
                    _hotfixInfo = new HotfixInformation(
                        new AggregatingHotfixInformationSource(
                            this,
                            new ModernRegistryHotfixSource(this),
                            new LegacyRegistryHotfixSource(this)), this);
                    _hotfixInfo.HotfixesChanged += HandleHotfixChange;
                }
                if (VirtualSiteManager.Initialized)
                {
                    // RegisterListener's return value is applied at once, so the current privacy
                    // setting takes effect before _startWasCalled is set; that first call goes
                    // through the "not started" branch.
                    ConfigurationChanged(
                        VirtualSiteContext.MonitorSystemConfiguration.RegisterListener(ConfigurationChanged));
                }
                else
                {
                    ConfigurationChanged(
                        MonitorSystemConfiguration.GetInstance().RegisterListener(ConfigurationChanged));
                }
                _startWasCalled = true;
            }
        }

        /// <summary>
        /// Stop Registry monitoring.
        /// </summary>
        public override void StopDataMonitor()
        {
            // Clearing _isCollecting lets a later enabling configuration change restart
            // collection.
            _startWasCalled = false;
            _isCollecting = false;
            try
            {
                if (_hotfixInfo != null)
                {
                    _hotfixInfo.EndHotfixChangeWatcher();
                }
            }
            catch (InvalidOperationException exc)
            {
                TraceErr("Exception caught while stopping data Monitor. Message: {0}", exc.ToString());
            }
        }

        /// <summary>
        /// Logs a trace message at Trace Log level.
        /// </summary>
        /// <param name="traceMessage">
        /// The trace message to log.
        /// </param>
        /// <param name="args">
        /// Any arguments required by the tracemessage.
        /// </param>
        public void TraceEntryExit(string traceMessage, params object[] args)
        {
            if (MessageLogger != null)
            {
                MessageLogger(traceMessage, args);
            }
        }

        /// <summary>
        /// Logs a trace message at Trace Log level.
        /// </summary>
        /// <param name="traceMessage">
        /// The trace message to log.
        /// </param>
        /// <param name="args">
        /// Any arguments required by the tracemessage.
        /// </param>
        public void TraceMsg(string traceMessage, params object[] args)
        {
            if (MessageLogger != null)
            {
                MessageLogger(traceMessage, args);
            }
        }

        /// <summary>
        /// Logs a trace message at Error Log level.
        /// </summary>
        /// <param name="traceMessage">
        /// The trace message to log.
        /// </param>
        /// <param name="args">
        /// Any arguments required by the tracemessage.
        /// </param>
        public void TraceErr(string traceMessage, params object[] args)
        {
            if (ErrorLogger != null)
            {
                ErrorLogger(traceMessage, args);
            }
        }

        /// <summary>
        /// Called when the Hotfix are changed.
        /// </summary>
        /// <param name="hotfixInfo">The list of current hotfixes for the controller machine.</param>
        public void HandleHotfixChange(string currentHash, string newHash, IEnumerable<IHotfixRecord> hotfixInfo)
        {
            // currentHash is not used; the payload carries the new hash.
            SendControllerHotfixInfo(newHash, hotfixInfo);
        }

        /// <summary>
        /// Starts collection when hotfix collection becomes enabled and stops it when disabled;
        /// _isCollecting keeps repeated notifications with the same value from sending again.
        /// </summary>
        private void ConfigurationChanged(IMonitorSystemConfiguration newState)
        {
            if (_startWasCalled)
            {
                // StartDataMonitor was Called and Privacy settings are enabled.
                if (!_isCollecting && newState.CollectHotfixDataEnabled)
                {
                    // Machine info comes first because the hotfix payload needs MachineSid; on the
                    // first start the next call sends nothing until the SID is known.
                    SendControllerMachineInfo();
                    SendControllerHotfixInfo();
                    if (_hotfixInfo != null)
                    {
                        _hotfixInfo.BeginHotfixChangeWatcher();
                    }
                    _isCollecting = true;
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                        "Start collection of Hotfixes Data due to privacy setting.");
                }
                    // StartDataMonitor was Called and Privacy settings are disabled.
                else if (_isCollecting && !newState.CollectHotfixDataEnabled)
                {
                    // This also clears _startWasCalled, so later changes are handled by the "not
                    // started" branch.
                    StopDataMonitor();
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                        "Stop collection of Hotfixes Data due to privacy setting.");
                }
            }
            else
            {
                // StartDataMonitor was not Called and 
                //Privacy settings are disabled. i.e. Stop the Collection of Hotfix Data Now.
                if (_isCollecting)
                {
                    if (!newState.CollectHotfixDataEnabled)
                    {
                        StopDataMonitor();
                        StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Stop collection of Hotfixes Data.");
                    }
                }
                    // StartDataMonitor was not Called and
                    // Privacy settings are enabled, then; Start the collection of Hotfix Data Now.
                else
                {
                    if (newState.CollectHotfixDataEnabled)
                    {
                        SendControllerMachineInfo();
                        SendControllerHotfixInfo();
                        if (_hotfixInfo != null)
                        {
                            _hotfixInfo.BeginHotfixChangeWatcher();
                        }
                        _isCollecting = true;
                        StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg(
                            "Start collection of Hotfixes Data due to privacy setting.");
                    }
                }
            }
        }

        private void SendControllerMachineInfo()
        {
            // Controller lookup can finish later on a scheduler retry; the sender callback then
            // sends the hotfix data.
            var getControllerInfoLogic = new ControllerInfo(ControllerInfoSerder, VirtualSiteContext);
            getControllerInfoLogic.GetControllerInfo();
        }

        private void ControllerInfoSerder(string controllerName, string dnsName, string osType, string machineSid,
            Guid uuid)
        {
            // Must be set before the hotfix send below, which sends nothing while the SID is
            // blank.
            MachineSid = machineSid;
            var machinePayload = new ControllerMachineInfoPayload
            {
                EventTime = DateTime.UtcNow,
                Name = controllerName,
                DnsName = dnsName,
                OSType = osType,
                Sid = machineSid,
                Uuid = uuid
            };
            var dataContainer = new ControllerEventData(PipelineName, HotfixDataEventProviderName, VirtualSiteContext)
            {
                Payloads = new Collection<EventPayload> {machinePayload}
            };
            SendData(dataContainer);

            // Since we know the machine SID now, this is a good time to send hotfix info.
            // Note that it's critical to do the machine info first.
            SendControllerHotfixInfo();
        }

        private void SendControllerHotfixInfo()
        {
            // Nothing is sent until the controller SID is known or before the hotfix source
            // exists.
            if (!string.IsNullOrWhiteSpace(MachineSid) && _hotfixInfo != null)
            {
                var hotfixData = _hotfixInfo.GetHotfixes();
                var hotfixRecords = hotfixData as IHotfixRecord[] ?? hotfixData.ToArray();
                // An empty hotfix list is still sent, with an empty hash.
                var hash = string.Empty;
                if (hotfixRecords.Any())
                    hash = _hotfixInfo.ComputeHash(hotfixRecords);

                SendControllerHotfixInfo(hash, hotfixRecords);
            }
        }

        private void SendControllerHotfixInfo(string hashKey, IEnumerable<IHotfixRecord> hotfixData)
        {
            // The payload never carries a null hash.
            hashKey = hashKey ?? string.Empty;

            var hotfixPayload = new ControllerHotfixInfoPayload
            {
                EventTime = DateTime.UtcNow,
                Hotfixes = hotfixData,
                HashKey = hashKey,
                MachineSid = MachineSid
            };
            var dataContainer = new ControllerEventData(PipelineName, HotfixDataEventProviderName, VirtualSiteContext)
            {
                Payloads = new Collection<EventPayload> {hotfixPayload}
            };
            SendData(dataContainer);
        }

        /// <summary>
        /// Dispose pattern implementation
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // The hotfix source is disposed only on an explicit dispose, not from a finalizer.
                if (disposing && _hotfixInfo != null)
                {
                    _hotfixInfo.Dispose();
                }
                _disposed = true;
            }
        }

        private string MachineSid { get; set; }
    }
}
