/*
 * Defines the Flash channel probes and a singleton class that exposes them for the current
 * session. The base class reads everything through _flash, which a constructor sets to the same
 * Flash object it stores in the inherited _vc. Base channel probes, event probes and these Flash
 * probes therefore all describe one object. The singleton bind constructor creates that Flash
 * object with a fresh FlashSessions, takes the last event-log entry from it, and records its
 * LastError. If any step throws, the exception message becomes LastError and the fields not yet
 * assigned stay null, so every probe returns its default.
 */
using System;
using System.Management.Instrumentation;
using Obrotro.HDX.WMI.Provider.VC;
using Obrotro.Utils.Diagnostics;
using System.Reflection;

namespace Obrotro.HDX.WMI.Provider.Classes
{
    /// <summary>
    /// Holds all Flash-specific probes. The singleton and the per-session enumerated class both
    /// derive from it and supply _flash from their constructors.
    /// </summary>
    [ManagementEntity(Name = "Obrotro_VirtualChannel_Flash_Base")] // Base Class
    internal class Obrotro_VirtualChannel_Flash_Base : Obrotro_VirtualChannel_Ex
    {
        #region Fields

        /// <summary>
        /// Null after a failed construction. Every probe below checks it before reading.
        /// </summary>
        protected Flash _flash;

        #endregion
        #region Read-Only Probes

        [ManagementProbe]
        public int Policy_LatencyThreshold
        {
            get
            {
                // Policy probes check both _flash and its Policy. With either missing, numbers
                // report 0, flags false, and strings or lists null.
                if (_flash != null &&
                     _flash.Policy != null)
                {
                    return _flash.Policy.LatencyThreshold;
                }

                return 0;
            }
        }

        [ManagementProbe]
        public bool Policy_ServerSideContentFetchingConfigured
        {
            get
            {
                if (_flash != null &&
                     _flash.Policy != null)
                {
                    return _flash.Policy.ServerSideContentFetchingConfigured;
                }

                return false;
            }
        }

        [ManagementProbe]
        public string FlashVersion
        {
            get
            {
                // FlashVersion and IEVersion come straight from the Flash object. This getter adds
                // a null result only for a missing _flash.
                if (_flash != null)
                {
                    return _flash.FlashVersion;
                }
                return null;
            }
        }

        [ManagementProbe]
        public string IEVersion
        {
            get
            {
                if (_flash != null)
                {
                    return _flash.IEVersion;
                }
                return null;
            }
        }

        [ManagementProbe]
        public string[] Policy_ServerSideContentFetchingWhitelist
        {
            get
            {
                // This getter returns the policy's array reference without copying it, as do the
                // other list probes.
                if (_flash != null &&
                     _flash.Policy != null)
                {
                    return _flash.Policy.ServerSideContentFetchingURLs;
                }

                return null;
            }
        }

        [ManagementProbe]
        public string[] Policy_PerURLBlacklist
        {
            get
            {
                if (_flash != null &&
                     _flash.Policy != null)
                {
                    return _flash.Policy.PerURLBlacklist;
                }

                return null;
            }
        }

        [ManagementProbe]
        public int Component_NumSubChannels
        {
            get
            {
                // These component counters read directly from _flash, not from a Component object,
                // and report 0 when _flash is null.
                if (_flash != null)
                {
                    return _flash.NumSubChannels;
                }
                return 0;
            }
        }

        [ManagementProbe]
        public uint Component_HDXFlashVersion
        {
            get
            {
                if (_flash != null)
                {
                    return _flash.HDXFlashVersion;
                }
                return 0;
            }
        }

        [ManagementProbe]
        public uint Component_ScriptingCallsBrowserToFlashPlayer
        {
            get
            {
                if (_flash != null)
                {
                    return _flash.ScriptingCallsBrowserToFlashPlayer;
                }
                return 0;
            }
        }

        [ManagementProbe]
        public uint Component_ScriptingCallsFlashPlayerToBrowser
        {
            get
            {
                if (_flash != null)
                {
                    return _flash.ScriptingCallsFlashPlayerToBrowser;
                }
                return 0;
            }
        }

        [ManagementProbe]
        public uint Component_SscfFetches
        {
            get
            {
                if (_flash != null)
                {
                    return _flash.SscfFetches;
                }
                return 0;
            }
        }

        /// <summary>
        /// Declared as ulong so the byte total keeps the same width as the value read from _flash.
        /// </summary>
        [ManagementProbe]
        public ulong Component_SscfBytes
        {
            get
            {
                if (_flash != null)
                {
                    return _flash.SscfBytes;
                }
                return 0;
            }
        }

        [ManagementProbe]
        public string Component_ClientFlashVersion
        {
            get
            {
                if (_flash != null)
                {
                    return _flash.ClientFlashVersion;
                }
                return null;
            }
        }

        [ManagementProbe]
        public bool Policy_IntelligentFallback
        {
            get
            {
                if (_flash != null &&
                     _flash.Policy != null)
                {
                    return _flash.Policy.IntelligentFallback;
                }
                return false;
            }
        }

        [ManagementProbe]
        public string[] Policy_UrlColorList
        {
            get
            {
                if (_flash != null &&
                     _flash.Policy != null)
                {
                    return _flash.Policy.UrlColorList;
                }
                return null;
            }
        }

        [ManagementProbe]
        public string[] Policy_UrlCompatibilityList
        {
            get
            {
                if (_flash != null &&
                     _flash.Policy != null)
                {
                    return _flash.Policy.UrlCompatibilityList;
                }
                return null;
            }
        }

        [ManagementProbe]
        public string DefaultBehavior
        {
            get
            {
                // Read from the policy like its neighbours, although the WMI property name has no
                // Policy_ prefix.
                if (_flash != null &&
                     _flash.Policy != null)
                {
                    return _flash.Policy.DefaultBehavior;
                }
                return null;
            }
        }

        [ManagementProbe]
        public string[] Registry_DynamicBlackList
        {
            get
            {
                // Read straight from _flash, not from its policy, so only _flash needs a null
                // check.
                if (_flash != null)
                {
                    return _flash.DynamicBlackList;
                }

                return null;
            }
        }

        #endregion
    }

    /// <summary>
    /// Singleton for the current session. The enumerated class in the other file covers all
    /// sessions.
    /// </summary>
    [ManagementEntity(Name = "Obrotro_VirtualChannel_Flash", Singleton = true)] // Instance Class
    internal class Obrotro_VirtualChannel_Flash : Obrotro_VirtualChannel_Flash_Base
    {
        #region Reflection Constructors

        [ManagementBind] // Singleton
        public Obrotro_VirtualChannel_Flash()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                // Set first because Flash takes the identifier as input, and the inherited
                // SessionID and SessionKey probes read it.
                _sessionIdentifier = Sessions.Instance.CurrentSessionIdentifier;
                // Each singleton bind builds its own FlashSessions. The chained assignment stores
                // the single Flash object in both _vc and _flash.
                _vc = _flash = new Flash(_sessionIdentifier, new FlashSessions());
                // Feeds the inherited Event_ probes.
                _logEntry = _flash.LastEventLogEntry;
                _lastError = _vc.LastError;
            }
            catch (Exception exn)
            {
                // If the Flash constructor threw, _vc, _flash and _logEntry all remain null here.
                _lastError = exn.Message;
                trace.Except(exn);
            }
            trace.Exit();
        }

        #endregion
    }
}
