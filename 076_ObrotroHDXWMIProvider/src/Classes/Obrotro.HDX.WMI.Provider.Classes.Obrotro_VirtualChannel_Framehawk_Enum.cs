/*
 * Lists Framehawk data per monitor per session as a keyed WMI class. Each enumerator builds one
 * Framehawk object per session, then creates one instance for each entry in its Component's
 * Monitors list. It passes the list position as _monitorId and the same Framehawk object to all of
 * them, so the channel is queried once per session, not once per monitor. A session without
 * monitor data still yields one instance at index 0, whose monitor probes read as empty. The
 * overridden probes replace the base's fixed entry 0 with the stored index.
 */
using System;
using System.Collections;
using System.Management.Instrumentation;
using Obrotro.HDX.WMI.Provider.VC;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.HDX.WMI.Provider.Classes
{
    [ManagementEntity(Name = "Obrotro_VirtualChannel_Framehawk_Enum")]
    internal class Obrotro_VirtualChannel_Framehawk_Enum : Obrotro_VirtualChannel_Framehawk_Base
    {
        /// <summary>
        /// A position in Component.Monitors counted from 0 in enumeration order, not the monitor's
        /// own ID; a session with three monitors gives instances holding 0, 1 and 2.
        /// </summary>
        private uint _monitorId;

        [ManagementProbe]
        public override uint Component_MonitorID
        {
            get
            {
                // The index test keeps an out-of-range position from indexing past the list: with
                // two monitors, an instance holding 2 returns 0 here. The cast to int runs only on
                // a value already below Count.
                return ((_framehawk != null) && (_framehawk.Component != null) && (_framehawk.Component.Monitors != null) && (_framehawk.Component.Monitors.Count > 0) && (_monitorId < _framehawk.Component.Monitors.Count)) ? _framehawk.Component.Monitors[(int)_monitorId].ID : 0;
            }
        }

        [ManagementProbe]
        public override bool Component_Monitor_IsPrimary
        {
            get
            {
                return ((_framehawk != null) && (_framehawk.Component != null) && (_framehawk.Component.Monitors != null) && (_framehawk.Component.Monitors.Count > 0) && (_monitorId < _framehawk.Component.Monitors.Count)) ? _framehawk.Component.Monitors[(int) _monitorId].IsPrimary : false;
            }
        }

        [ManagementProbe]
        public override int Component_Monitor_Left
        {
            get
            {
                return ((_framehawk != null) && (_framehawk.Component != null) && (_framehawk.Component.Monitors != null) && (_framehawk.Component.Monitors.Count > 0) && (_monitorId < _framehawk.Component.Monitors.Count)) ? _framehawk.Component.Monitors[(int) _monitorId].left : 0;
            }
        }

        [ManagementProbe]
        public override int Component_Monitor_Right
        {
            get
            {
                return ((_framehawk != null) && (_framehawk.Component != null) && (_framehawk.Component.Monitors != null) && (_framehawk.Component.Monitors.Count > 0) && (_monitorId < _framehawk.Component.Monitors.Count)) ? _framehawk.Component.Monitors[(int)_monitorId].right : 0;
            }
        }

        [ManagementProbe]
        public override int Component_Monitor_Top
        {
            get
            {
                return ((_framehawk != null) && (_framehawk.Component != null) && (_framehawk.Component.Monitors != null) && (_framehawk.Component.Monitors.Count > 0) && (_monitorId < _framehawk.Component.Monitors.Count)) ? _framehawk.Component.Monitors[(int)_monitorId].top : 0;
            }
        }

        [ManagementProbe]
        public override int Component_Monitor_Bottom
        {
            get
            {
                return ((_framehawk != null) && (_framehawk.Component != null) && (_framehawk.Component.Monitors != null) && (_framehawk.Component.Monitors.Count > 0) && (_monitorId < _framehawk.Component.Monitors.Count)) ? _framehawk.Component.Monitors[(int)_monitorId].bottom : 0;
            }
        }

        [ManagementProbe]
        public override string Component_Monitor_CaptureMethod
        {
            get
            {
                // Same bounds test as the other overrides; the string probes fall back to null,
                // the others to false or 0.
                return ((_framehawk != null) && (_framehawk.Component != null) && (_framehawk.Component.Monitors != null) && (_framehawk.Component.Monitors.Count > 0) && (_monitorId < _framehawk.Component.Monitors.Count)) ? _framehawk.Component.Monitors[(int)_monitorId].CaptureMethod.ToString() : null;
            }
        }

        [ManagementProbe]
        public override string Component_Monitor_DisplayVendor
        {
            get
            {
                return ((_framehawk != null) && (_framehawk.Component != null) && (_framehawk.Component.Monitors != null) && (_framehawk.Component.Monitors.Count > 0) && (_monitorId < _framehawk.Component.Monitors.Count)) ? _framehawk.Component.Monitors[(int)_monitorId].VendorIdString() : null;
            }
        }

        [ManagementBind]
        public Obrotro_VirtualChannel_Framehawk_Enum(SessionIdentifier sessionIdentifier, uint monitorId, Framehawk fh)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            _sessionIdentifier = sessionIdentifier;
            _monitorId = monitorId;

            try
            {
                // The Framehawk object comes from the caller, so every instance of one session
                // reads the same Component; an exception while reading LastError is kept as its
                // message in _lastError.
                _framehawk = fh;
                _vc = _framehawk;
                _lastError = _vc.LastError;
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                trace.Except(ex);
            }

            trace.Exit();
        }

        /// <summary>
        /// Used when WMI binds by key and for the no-session fallback; it queries the channel
        /// itself through a new Framehawk for the session.
        /// </summary>
        [ManagementBind]
        public Obrotro_VirtualChannel_Framehawk_Enum(SessionIdentifier sessionIdentifier, uint monitorId) : this(sessionIdentifier, monitorId, new Framehawk(sessionIdentifier))
        {
        }

        [ManagementEnumerator]
        public static IEnumerable EnumerateIds()
        {
            // With no sessions reported, one instance for the current session at index 0 is
            // returned, built through the two-argument constructor.
            Session[] sessions = Sessions.Instance.GetSessions();
            if ((sessions != null) && (sessions.Length > 0))
            {
                foreach (Session session in sessions)
                {
                    SessionIdentifier si = new SessionIdentifier(session.ID, session.Key);
                    Framehawk fh = new Framehawk(si);
                    // One instance is yielded per list entry; the entry itself is read later
                    // through its index.
                    if ((fh.Component != null) && (fh.Component.Monitors != null) && (fh.Component.Monitors.Count > 0))
                    {
                        uint index = 0;
                        foreach (GfxCommonSessionMonitorInfo monitor in fh.Component.Monitors)
                        {
                            // index++ passes the current value and then advances, so the first
                            // monitor gets 0.
                            yield return (new Obrotro_VirtualChannel_Framehawk_Enum(si, index++, fh));
                        }
                    }
                    else
                    {
                        yield return (new Obrotro_VirtualChannel_Framehawk_Enum(si, 0, fh));
                    }
                }
            }
            else
            {
                yield return (new Obrotro_VirtualChannel_Framehawk_Enum(Sessions.Instance.CurrentSessionIdentifier, 0));
            }
        }

        [ManagementEnumerator]
        public static IEnumerable EnumerateIds(uint sessionID)
        {
            Guid? sessionKey = SessionHelper.ConvertIDToKey((int)sessionID);
            // A session ID that ConvertIDToKey cannot map to a key yields nothing.
            if (sessionKey != null)
            {
                SessionIdentifier si = new SessionIdentifier(sessionID, sessionKey);
                Framehawk fh = new Framehawk(si);
                if ((fh.Component != null) && (fh.Component.Monitors != null) && (fh.Component.Monitors.Count > 0))
                {
                    uint index = 0;
                    foreach (GfxCommonSessionMonitorInfo monitor in fh.Component.Monitors)
                    {
                        yield return (new Obrotro_VirtualChannel_Framehawk_Enum(si, index++, fh));
                    }
                }
                else
                {
                    yield return (new Obrotro_VirtualChannel_Framehawk_Enum(si, 0, fh));
                }
            }
        }

        [ManagementEnumerator]
        public static IEnumerable EnumerateIds(string sessionKey)
        {
            // A malformed key string makes the Guid constructor throw out of the enumerator, and a
            // key with no session yields nothing. The SessionIdentifier stores the string as
            // passed, not the parsed Guid.
            uint? sessionID = (uint?) SessionHelper.ConvertKeyToID(new Guid(sessionKey.ToUpper()));
            if (sessionID != null)
            {
                SessionIdentifier si = new SessionIdentifier(sessionID, sessionKey);
                Framehawk fh = new Framehawk(si);
                if ((fh.Component != null) && (fh.Component.Monitors != null) && (fh.Component.Monitors.Count > 0))
                {
                    uint index = 0;
                    foreach (GfxCommonSessionMonitorInfo monitor in fh.Component.Monitors)
                    {
                        yield return (new Obrotro_VirtualChannel_Framehawk_Enum(si, index++, fh));
                    }
                }
                else
                {
                    yield return (new Obrotro_VirtualChannel_Framehawk_Enum(si, 0, fh));
                }
            }
        }

        [ManagementKey]
        public override uint SessionID
        {
            get
            {
                // A null ID is reported as 0.
                uint? id = _sessionIdentifier.ID;
                return ((id != null) ? (uint)id : 0);
            }
        }
    }
}
