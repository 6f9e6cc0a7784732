/*
 * Publishes one WMI instance per monitor of each session's Thinwire channel, bound by session
 * identifier and monitor number. The enumerators build a single Thinwire object per session and
 * hand it to every monitor instance of that session, so those instances read the same component
 * data. A session without monitor data still yields one instance, with monitor number 0. Each
 * monitor probe reads Monitors[_monitorId] behind the same guard, so a number out of range or any
 * missing link in Component, SessionInfo and Monitors gives a default value rather than an
 * exception. The enumerators are iterator methods, so their work happens only as the results are
 * consumed.
 */
using System;
using System.Management.Instrumentation;
using System.Collections;
using Obrotro.Utils.Diagnostics;
using Obrotro.HDX.WMI.Provider.VC;
using System.Reflection;

namespace Obrotro.HDX.WMI.Provider.Classes
{
    [ManagementEntity(Name = "Obrotro_VirtualChannel_Thinwire_Enum")] // Abstract Class
    internal class Obrotro_VirtualChannel_Thinwire_Enum : Obrotro_VirtualChannel_Thinwire_Base
    {
        #region Fields

        /// <summary>
        /// Every monitor probe uses this as a zero-based position in Monitors. The enumerators fill
        /// it with each monitor entry's ID, or with 0 when no monitor list is available.
        /// </summary>
        private uint _monitorId;

        #endregion
        #region Read-Only Probes

        [ManagementProbe]
        public override uint Component_MonitorID
        {
            get
            {
                // This guard is repeated in every monitor probe. Both sides are widened to ulong,
                // so the uint is compared without narrowing. Once the test passes, _monitorId is
                // below an int Count and the (int) cast below is exact. Example: with two
                // monitors, _monitorId 1 reads Monitors[1], while _monitorId 2 fails the test and
                // the probe returns 0.
                if (_thinwire != null &&
                    _thinwire.Component != null &&
                    _thinwire.Component.SessionInfo != null &&
                    _thinwire.Component.SessionInfo.Monitors != null &&
                    _thinwire.Component.SessionInfo.Monitors.Count > 0 &&
                    (((ulong)(_monitorId)) < (ulong)_thinwire.Component.SessionInfo.Monitors.Count))
                {
                    // Returns the ID stored in the entry at that position.
                    return _thinwire.Component.SessionInfo.Monitors[((int)_monitorId)].ID;
                }

                return 0;
            }
        }

        [ManagementProbe]
        public override bool Component_Monitor_IsPrimary
        {
            get
            {
                // Reports false both for a non-primary monitor and for missing monitor data.
                if (_thinwire != null &&
                    _thinwire.Component != null &&
                    _thinwire.Component.SessionInfo != null &&
                    _thinwire.Component.SessionInfo.Monitors != null &&
                    _thinwire.Component.SessionInfo.Monitors.Count > 0 &&
                    (((ulong)(_monitorId)) < (ulong)_thinwire.Component.SessionInfo.Monitors.Count))
                {
                    return _thinwire.Component.SessionInfo.Monitors[((int)_monitorId)].IsPrimary;
                }

                return false;
            }
        }

        [ManagementProbe]
        public override int Component_Monitor_Left
        {
            get
            {
                // The four edge probes return left, right, top and bottom from the entry without
                // conversion. Missing data gives 0 for each edge, which looks the same as a real
                // edge at 0.
                if (_thinwire != null &&
                    _thinwire.Component != null &&
                    _thinwire.Component.SessionInfo != null &&
                    _thinwire.Component.SessionInfo.Monitors != null &&
                    _thinwire.Component.SessionInfo.Monitors.Count > 0 &&
                    (((ulong)(_monitorId)) < (ulong)_thinwire.Component.SessionInfo.Monitors.Count))
                {
                    return _thinwire.Component.SessionInfo.Monitors[((int)_monitorId)].left;
                }

                return 0;
            }
        }

        [ManagementProbe]
        public override int Component_Monitor_Right
        {
            get
            {
                if (_thinwire != null &&
                    _thinwire.Component != null &&
                    _thinwire.Component.SessionInfo != null &&
                    _thinwire.Component.SessionInfo.Monitors != null &&
                    _thinwire.Component.SessionInfo.Monitors.Count > 0 &&
                    (((ulong)(_monitorId)) < (ulong)_thinwire.Component.SessionInfo.Monitors.Count))
                {
                    return _thinwire.Component.SessionInfo.Monitors[((int)_monitorId)].right;
                }

                return 0;
            }
        }

        [ManagementProbe]
        public override int Component_Monitor_Top
        {
            get
            {
                if (_thinwire != null &&
                    _thinwire.Component != null &&
                    _thinwire.Component.SessionInfo != null &&
                    _thinwire.Component.SessionInfo.Monitors != null &&
                    _thinwire.Component.SessionInfo.Monitors.Count > 0 &&
                    (((ulong)(_monitorId)) < (ulong)_thinwire.Component.SessionInfo.Monitors.Count))
                {
                    return _thinwire.Component.SessionInfo.Monitors[((int)_monitorId)].top;
                }

                return 0;
            }
        }

        [ManagementProbe]
        public override int Component_Monitor_Bottom
        {
            get
            {
                if (_thinwire != null &&
                    _thinwire.Component != null &&
                    _thinwire.Component.SessionInfo != null &&
                    _thinwire.Component.SessionInfo.Monitors != null &&
                    _thinwire.Component.SessionInfo.Monitors.Count > 0 &&
                    (((ulong)(_monitorId)) < (ulong)_thinwire.Component.SessionInfo.Monitors.Count))
                {
                    return _thinwire.Component.SessionInfo.Monitors[((int)_monitorId)].bottom;
                }

                return 0;
            }
        }

        #region Monitor Hardware codecs

        [ManagementProbe]
        public override bool Component_Monitor_HardwareEncodeInUse
        {
            get
            {
                // Both hardware-encode flags return false when the data is missing, so false alone
                // does not show whether the encoder is off or the monitor is unknown.
                if (_thinwire != null &&
                    _thinwire.Component != null &&
                    _thinwire.Component.SessionInfo != null &&
                    _thinwire.Component.SessionInfo.Monitors != null &&
                    _thinwire.Component.SessionInfo.Monitors.Count > 0 &&
                    (((ulong)(_monitorId)) < (ulong)_thinwire.Component.SessionInfo.Monitors.Count))
                {
                    return _thinwire.Component.SessionInfo.Monitors[((int)_monitorId)].HardwareEncodeInUse;
                }
                return false;
            }
        }

        [ManagementProbe]
        public override bool Component_Monitor_HardwareEncodeCurrent
        {
            get
            {
                if (_thinwire != null &&
                    _thinwire.Component != null &&
                    _thinwire.Component.SessionInfo != null &&
                    _thinwire.Component.SessionInfo.Monitors != null &&
                    _thinwire.Component.SessionInfo.Monitors.Count > 0 &&
                    (((ulong)(_monitorId)) < (ulong)_thinwire.Component.SessionInfo.Monitors.Count))
                {
                    return _thinwire.Component.SessionInfo.Monitors[((int)_monitorId)].HardwareEncodeCurrent;
                }
                return false;
            }
        }
        #endregion
        [ManagementProbe]
        public override string Component_Monitor_CaptureMethod
        {
            get
            {
                // CaptureMethod is turned into its ToString text. Null means the guard failed.
                if (_thinwire != null &&
                    _thinwire.Component != null &&
                    _thinwire.Component.SessionInfo != null &&
                    _thinwire.Component.SessionInfo.Monitors != null &&
                    _thinwire.Component.SessionInfo.Monitors.Count > 0 &&
                    (((ulong)(_monitorId)) < (ulong)_thinwire.Component.SessionInfo.Monitors.Count))
                {
                    return _thinwire.Component.SessionInfo.Monitors[((int)_monitorId)].CaptureMethod.ToString();
                }
                return null;
            }
        }

        [ManagementProbe]
        public override string Component_Monitor_DisplayVendor
        {
            get
            {
                // The text comes from VendorIdString on the monitor entry. Null means the guard
                // failed.
                if (_thinwire != null &&
                    _thinwire.Component != null &&
                    _thinwire.Component.SessionInfo != null &&
                    _thinwire.Component.SessionInfo.Monitors != null &&
                    _thinwire.Component.SessionInfo.Monitors.Count > 0 &&
                    (((ulong)(_monitorId)) < (ulong)_thinwire.Component.SessionInfo.Monitors.Count))
                {
                    return _thinwire.Component.SessionInfo.Monitors[((int)_monitorId)].VendorIdString();
                }
                return null;
            }
        }

        #region Monitor codecs

        [ManagementProbe]
        public override string Component_Monitor_VideoCodecType
        {
            get
            {
                // Both codec probes call CodecIdString on the same entry, each passing a name
                // string that matches its own probe suffix.
                if (_thinwire != null &&
                    _thinwire.Component != null &&
                    _thinwire.Component.SessionInfo != null &&
                    _thinwire.Component.SessionInfo.Monitors != null &&
                    _thinwire.Component.SessionInfo.Monitors.Count > 0 &&
                    (((ulong)(_monitorId)) < (ulong)_thinwire.Component.SessionInfo.Monitors.Count))
                {
                    return _thinwire.Component.SessionInfo.Monitors[((int)_monitorId)].CodecIdString("VideoCodecType");
                }
                return null;
            }
        }

        [ManagementProbe]
        public override string Component_Monitor_VideoCodecTypeCurrent
        {
            get
            {
                if (_thinwire != null &&
                    _thinwire.Component != null &&
                    _thinwire.Component.SessionInfo != null &&
                    _thinwire.Component.SessionInfo.Monitors != null &&
                    _thinwire.Component.SessionInfo.Monitors.Count > 0 &&
                    (((ulong)(_monitorId)) < (ulong)_thinwire.Component.SessionInfo.Monitors.Count))
                {
                    return _thinwire.Component.SessionInfo.Monitors[((int)_monitorId)].CodecIdString("VideoCodecTypeCurrent");
                }
                return null;
            }
        }

        #endregion
        #endregion
        #region Reflection Constructors

        /// <summary>
        /// Main bind constructor. Session and monitor number are stored before the try, so they
        /// hold even if reading the Thinwire object fails. The tw object is shared with the other
        /// instances the enumerator builds for the same session.
        /// </summary>
        [ManagementBind]
        public Obrotro_VirtualChannel_Thinwire_Enum(SessionIdentifier sessionIdentifier, uint monitorId, Thinwire tw)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _sessionIdentifier = sessionIdentifier;
            _monitorId = monitorId;
            try
            {
                _vc = _thinwire = tw;
                // Dereferences tw. A null tw throws here, the catch records that message as
                // LastError, and _vc and _thinwire are left null.
                _lastError = _vc.LastError;
            }
            catch (Exception exn)
            {
                _lastError = exn.Message;
                trace.Except(exn);
            }
            trace.Exit();
        }

        /// <summary>
        /// Overload that creates its own Thinwire for the session. That object is built while the
        /// chained call's arguments are evaluated, before the main constructor's try block runs, so
        /// an exception from it reaches the caller instead of becoming LastError.
        /// </summary>
        [ManagementBind]
        public Obrotro_VirtualChannel_Thinwire_Enum(SessionIdentifier sessionIdentifier, uint monitorID)
            : this(sessionIdentifier, monitorID, new Thinwire(sessionIdentifier))
        {
        }

        #endregion
        #region Enumerators

        [ManagementEnumerator]
        public static IEnumerable EnumerateIds()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // With no session list, the else branch yields one instance for the current session
            // and monitor 0, using the two-argument constructor.
            Session[] sessions = Sessions.Instance.GetSessions();
            if (sessions != null && sessions.Length > 0)
            {
                foreach (Session session in sessions)
                {
                    SessionIdentifier sessionIdentifier = new SessionIdentifier(session.ID, session.Key);
                    // One Thinwire per session, reused by all of that session's monitor instances
                    // below.
                    Thinwire thinwire = new Thinwire(sessionIdentifier);

                    // These are the same null and empty checks the probes apply. When they pass,
                    // one instance is yielded per monitor entry, in list order, with the entry's
                    // ID as the monitor number. Example: a session with two entries whose IDs are
                    // 0 and 1 yields two instances sharing this Thinwire.
                    if ((thinwire.Component != null) &&
                        (thinwire.Component.SessionInfo != null) &&
                        (thinwire.Component.SessionInfo.Monitors != null) &&
                        (thinwire.Component.SessionInfo.Monitors.Count > 0))
                    {
                        foreach (GfxCommonSessionMonitorInfo infoMonitor in thinwire.Component.SessionInfo.Monitors)
                        {
                            yield return new Obrotro_VirtualChannel_Thinwire_Enum(sessionIdentifier, infoMonitor.ID, thinwire);
                        }
                    }
                    else
                    {
                        // Without monitor data, the session still appears once, with monitor
                        // number 0, and its monitor probes return defaults.
                        yield return new Obrotro_VirtualChannel_Thinwire_Enum(new SessionIdentifier(session.ID, session.Key), 0, thinwire);
                    }
                }
            }
            else
            {
                yield return new Obrotro_VirtualChannel_Thinwire_Enum(Sessions.Instance.CurrentSessionIdentifier, 0);
            }
            trace.Exit();
        }

        [ManagementEnumerator]
        public static IEnumerable EnumerateIds(uint sessionID)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // The uint ID is cast to int for the helper. If no key is found, the enumeration ends
            // without yielding anything.
            Guid? sessionKey = SessionHelper.ConvertIDToKey((int)sessionID);
            if (sessionKey != null)
            {
                SessionIdentifier sessionIdentifier = new SessionIdentifier(sessionID, sessionKey);
                // As in the parameterless form, one Thinwire serves every monitor instance of this
                // session.
                Thinwire thinwire = new Thinwire(sessionIdentifier);

                if ((thinwire.Component != null) &&
                    (thinwire.Component.SessionInfo != null) &&
                    (thinwire.Component.SessionInfo.Monitors != null) &&
                    (thinwire.Component.SessionInfo.Monitors.Count > 0))
                {
                    foreach (GfxCommonSessionMonitorInfo infoMonitor in thinwire.Component.SessionInfo.Monitors)
                    {
                        yield return new Obrotro_VirtualChannel_Thinwire_Enum(sessionIdentifier, infoMonitor.ID, thinwire);
                    }
                }
                else
                {
                    // Without monitor data, the session still yields one instance with monitor
                    // number 0.
                    yield return new Obrotro_VirtualChannel_Thinwire_Enum(new SessionIdentifier(sessionID, sessionKey), 0, thinwire);
                }
            }
            trace.Exit();
        }

        [ManagementEnumerator]
        public static IEnumerable EnumerateIds(string sessionKey)
        {
            FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // The key is uppercased and parsed as a Guid. A null or malformed string throws here
            // on the first step of enumeration, and a key with no matching session yields nothing.
            uint? sessionID = (uint?)SessionHelper.ConvertKeyToID(new Guid(sessionKey.ToUpper()));
            if (sessionID != null)
            {
                // The original key string, not the parsed Guid, is stored in the identifier.
                SessionIdentifier sessionIdentifier = new SessionIdentifier(sessionID, sessionKey);
                Thinwire thinwire = new Thinwire(sessionIdentifier);

                if ((thinwire.Component != null) &&
                    (thinwire.Component.SessionInfo != null) &&
                    (thinwire.Component.SessionInfo.Monitors != null) &&
                    (thinwire.Component.SessionInfo.Monitors.Count > 0))
                {
                    // One instance per monitor entry, all sharing this Thinwire, with the entry's
                    // ID as the monitor number.
                    foreach (GfxCommonSessionMonitorInfo infoMonitor in thinwire.Component.SessionInfo.Monitors)
                    {
                        yield return new Obrotro_VirtualChannel_Thinwire_Enum(sessionIdentifier, infoMonitor.ID, thinwire);
                    }
                }
                else
                {
                    // Without monitor data, the session still yields one instance with monitor
                    // number 0.
                    yield return new Obrotro_VirtualChannel_Thinwire_Enum(new SessionIdentifier(sessionID, sessionKey), 0, thinwire);
                }
            }
        }

        #endregion
    }
}
