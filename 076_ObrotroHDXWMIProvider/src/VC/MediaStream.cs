/*
 * Reports one session's multimedia virtual channel: its event-log entry, channel presence, policy,
 * registry settings and, through the second constructor, the matching session and stream data read
 * by MediaStreamSessionStreams. Construction runs in a fixed order: event log, channel Init,
 * registry, then policy, with policy in its own try so it still loads when an earlier step throws.
 * The second constructor runs the first, then copies the chosen session and stream into
 * SessionInfo and StreamInfo, which Active reads to report activity. Errors are kept in LastError
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.Utils.Diagnostics;
using Microsoft.Win32;
using Obrotro.Common;
using System.Reflection;

namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// Reports the state, configuration and stream data
    /// of the RAVE multimedia virtual channel of a session.
    /// </summary>
    internal class MediaStream : Obrotro.HDX.WMI.Provider.VC.VirtualChannel
    {
        ObrotroEventLogEntry _logEntry = new ObrotroEventLogEntry();

        /// <summary>
        /// Policy configuration
        /// </summary>
        public _Policy Policy = new _Policy();

        /// <summary>
        /// Registry configuration
        /// </summary>
        public _Registry Registry = new _Registry();

        /// <summary>
        /// Constructor
        /// </summary>
        public MediaStream(Obrotro.WMIProvider.Server.SessionIdentifier sessionIdentifier)
        {
            FunctionTrace FuncTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                // A throw here skips Init and the registry load, because all three share one try
                // block.
                GetLastEventLogEntry();

                Init("SpeedScreen Multimedia Acceleration", "CTXMM  ", null, sessionIdentifier.ID.GetValueOrDefault());

                Registry.Load(sessionIdentifier.ID.GetValueOrDefault());

                // Runs after Registry.Load, so for this session type any MinimumBandwidth read
                // from the registry is replaced; 10240 is what a registry value of "10" would
                // yield after the times-1024 scaling in _Registry.Load.
                if (Sessions.Instance.CurrentSessionType == Common.SessionType.xa)
                {
                    Registry.MinimumBandwidth = 10240;
                }
            }
            catch (Exception ex)
            {
                LastError = "Fail to intialize MediaStream configuration reader module: " + ex.Message;
                FuncTrace.Except(ex);
            }

            // Separate try, so a failed Init or registry read does not stop the policy load, and
            // _enabled tracks EnableRAVE.
            try
            {
                Policy.Load(sessionIdentifier.ID.GetValueOrDefault());
                _enabled = Policy.EnableRAVE;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                FuncTrace.Except(ex);
            }

            FuncTrace.Exit();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sessionIdentifier">session identifier</param>
        /// <param name="processID">process ID of the stream, or null for any</param>
        /// <param name="streamID">stream ID, or null for any</param>
        /// <param name="sessionstreams">session stream data</param>
        public MediaStream(Obrotro.WMIProvider.Server.SessionIdentifier sessionIdentifier, uint? processID, uint? streamID, MediaStreamSessionStreams sessionstreams)
            : this(sessionIdentifier)
        {
            FunctionTrace FuncTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // With no stream data, SessionInfo and StreamInfo stay null and Active reports
            // Unknown.
            if (sessionstreams == null)
            {
                return;
            }

            try
            {
                MediaStreamSessionInfo session = new MediaStreamSessionInfo();
                MediaStreamSessionStreamInfo stream = new MediaStreamSessionStreamInfo();
                // GetSession leaves the ref arguments unchanged when nothing matches, so the
                // freshly built default objects are stored instead of null; if the session matches
                // but no stream does, only the session is replaced.
                sessionstreams.GetSession(sessionIdentifier.ID.GetValueOrDefault(), processID, streamID, ref session, ref stream);
                SessionInfo = session;
                StreamInfo = stream;
            }
            catch (Exception ex)
            {
                LastError = "Failed to intialize MediaStream: " + ex.Message;
                FuncTrace.Except(ex);
            }

            FuncTrace.Exit();
        }

        /// <summary>
        /// RAVE data of the session.
        /// </summary>
        public MediaStreamSessionInfo SessionInfo{get; private set;}



        public MediaStreamSessionStreamInfo StreamInfo { get; private set; }

        /// <summary>
        /// Gets the last log entry that was written to the system event log.
        /// </summary>
        public ObrotroEventLogEntry LastEventLogEntry
        {
            get
            {
                return _logEntry;
            }
        }

        /// <summary>
        /// Chooses the log reader by OS version. Version(6, 0) has no build part, which compares as
        /// lower, so 6.0 build 6000 counts as greater and takes the first branch.
        /// </summary>
        private void GetLastEventLogEntry()
        {
            OperatingSystem os = System.Environment.OSVersion;
            if (os.Version > new Version(6, 0))
            {
                _logEntry = ObrotroEventLog.GetLastEvent("Obrotro-Multimedia-RAVE/Admin", "Obrotro-Multimedia-RAVE");
            }
            else if (os.Version == new Version(5, 0) && os.ServicePack == "Service Pack 3")
            {
                _logEntry = ObrotroEventLog.GetLastEvent("Application", "Obrotro-Multimedia-RAVE");
            }
            else
            {
                _logEntry = ObrotroEventLog.GetLastEventLogLegacy("Application", "Obrotro-Multimedia-RAVE");
            }

            // Swaps a null result for an empty entry, so LastEventLogEntry never returns null.
            if (_logEntry == null)
            {
                _logEntry = new ObrotroEventLogEntry();
            }

        }

        public override VirtualChannelActivity? Active
        {
            get
            {
                // Unknown means no stream data was loaded, which is distinct from Inactive, a
                // session with zero streams.
                if (SessionInfo == null || SessionInfo.Streams == null)
                {
                    return VirtualChannelActivity.Unknown;
                }
                else
                {
                    return (SessionInfo.Streams.Count > 0) ? VirtualChannelActivity.Active : VirtualChannelActivity.Inactive;
                }
            }
        }

        /// <summary>
        /// Subclass of policy configuration
        /// </summary>
        public class _Policy
        {
            /// <summary>
            /// Enable/Disable RAVE virtual channel
            /// </summary>
            public bool EnableRAVE
            {
                get;
                private set;
            }

            /// <summary>
            /// Multimedia RAVE buffer size
            /// </summary>
            public int RAVEBufferSize
            {
                get;
                private set;
            }

            /// <summary>
            /// Configure RAVE Bandwidth Limit
            /// </summary>
            public int LimitBw
            {
                get;
                private set;
            }

            /// <summary>
            /// RAVE Bandwidth Limit in Percentage
            /// </summary>
            public int LimitBwPercent
            {
                get;
                private set;
            }


            public void Load(uint sessionID)
            {
                // Bandwidth limits come from the virtual channel policy and the enable flag and
                // buffer size from the multimedia policy, both built from the session ID cast to
                // int.
                Obrotro.GroupPolicy.GpfxObjects.VirtualChannelAccessors virtualChannelPolicy =
                    new GroupPolicy.GpfxObjects.VirtualChannelAccessors((int)sessionID);

                LimitBw = virtualChannelPolicy.LimitRAVEBw;
                LimitBwPercent = virtualChannelPolicy.LimitRAVEBwPercent;

                Obrotro.GroupPolicy.GpfxObjects.MultiMediaAccessors multimediaPolicy =
                    new Obrotro.GroupPolicy.GpfxObjects.MultiMediaAccessors((int)sessionID);
                EnableRAVE = multimediaPolicy.EnableRAVE;
                RAVEBufferSize = multimediaPolicy.RAVEBufferSize;
            }
        }

        /// <summary>
        /// Subclass of registry configuration
        /// </summary>
        public class _Registry
        {
            /// <summary>
            /// Rave minimum bandwidth
            /// </summary>
            public float MinimumBandwidth { get; set; }

            /// <summary>
            /// The sessionID argument is not used; the value is read from the machine-wide key,
            /// trying the native path first and the 32-bit redirected path second.
            /// </summary>
            public void Load(uint sessionID)
            {
                {
                    RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Obrotro\HdxMediaStream");
                    if (key == null)
                    {
                        key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\Obrotro\HdxMediaStream");
                    }

                    if (key != null)
                    {
                        object registryValue = key.GetValue("MinimumBandwidth");
                        // When the value is missing, MinimumBandwidth keeps its earlier value, 0
                        // on a new instance.
                        if (registryValue != null)
                        {
                            // Scales the stored number by 1024, so "10" gives 10240 and "1.5"
                            // gives 1536; float.Parse follows the current culture and throws on
                            // text it cannot read.
                            MinimumBandwidth = float.Parse(registryValue.ToString()) * 1024;
                        }

                        key.Close();
                    }
                }
            }

        }

    }

}
