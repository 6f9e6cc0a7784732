/*
 * Tracks session-id-to-key pairs that are stored as values under a configured HKLM registry key,
 * and tells registered handlers about new ones. CheckPrerequisites loads the current entries, then
 * builds a WMI event watcher on root\CIMV2 from the configured query and continues in the base
 * provider. Each WMI event rereads the key under a lock on the dictionary. When entries with
 * unseen ids appear, every registered handler is invoked asynchronously with just those new pairs.
 * Handler failures are logged and forwarded to the inherited exception handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Microsoft.Win32;

using Obrotro.SessionIdKeyConversion;

namespace Obrotro.Monitor.VdaPlugin
{
    public class SessionKeyMonitor : WmiDataProvider
    {
        public delegate void NewSessionHandler(object sender, List<KeyValuePair<string, string>> sessionKeys);

        /// <summary>
        /// A multicast delegate built by Register; each call adds one more target, even if it is
        /// already registered.
        /// </summary>
        private NewSessionHandler _newSessionHandlers;

        /// <summary>
        /// Doubles as the lock object for every refresh; entries are only ever added here, never
        /// updated or removed.
        /// </summary>
        private IDictionary<string, string> _sessionKeyDictionary;

        private RegistryMonitorConfigSection _registryMonitorConfigSection;

        public SessionKeyMonitor()
            : base("SessionKeyMonitor", "RegistryMonitorConfigSection")
        {
            // ConfigSectionName comes from the base constructor, which was given
            // "RegistryMonitorConfigSection".
            _registryMonitorConfigSection = (RegistryMonitorConfigSection)_providerConfig.GetSection(ConfigSectionName);
            _sessionKeyDictionary = new Dictionary<string, string>();
        }

        public string GetSessionKey(string sessionId)
        {
            // Computes the key from the numeric id with the conversion library rather than looking
            // it up in the dictionary. A non-numeric id makes Convert.ToInt32 throw, and an empty
            // Guid result comes back as an empty string.
            Guid sessionKey = SessionIdKeyConversion.SessionIdKeyConversion.SessionIdToSessionKey(Convert.ToInt32(sessionId));
            return sessionKey != Guid.Empty ? sessionKey.ToString() : string.Empty;
        }

        public override void CheckPrerequisites()
        {
            PluginLog.TraceMsg("{0} check prerequisites", WmiDataProviderName);
            try
            {
                // Existing entries are loaded first, so sessions present before watching starts
                // are stored but never reported as new.
                RefreshSessionKeys();

                _watcher = new ManagementEventWatcher(new ManagementScope(@"root\CIMV2"), new EventQuery(_registryMonitorConfigSection.RegistryEventQuery));
                base.CheckPrerequisites();

            }
            catch (Exception ex)
            {
                PluginLog.TraceErr("{0} check prerequisites failed, {1}", WmiDataProviderName, ex.Message);
                _exceptionHandler.BeginInvoke(this, ex,
                    (result) =>
                    {
                        _exceptionHandler.EndInvoke(result);
                    }, _exceptionHandler);
            }
            PluginLog.TraceMsg("{0} check prerequisites ok", WmiDataProviderName);
        }

        public override void OnWmiEventData(object sender, EventArrivedEventArgs eventArgs)
        {
            List<KeyValuePair<string, string>> newKeys;

            lock (_sessionKeyDictionary)
            {
                // Only the registry read and the dictionary update are locked; handlers run after
                // the lock is released.
                RefreshSessionKeys(out newKeys);
            }

            if (newKeys.Any())
            {
                // notify handlers
                foreach (NewSessionHandler newSessionHandler in _newSessionHandlers.GetInvocationList())
                {
                    // Each handler is started separately, so one slow handler does not delay the
                    // others. EndInvoke in the callback rethrows that handler's exception into the
                    // catch below.
                    newSessionHandler.BeginInvoke(this, newKeys, 
                        (result) =>
                        {
                            try
                            {
                                newSessionHandler.EndInvoke(result);
                            }
                            catch (Exception ex)
                            {
                                PluginLog.TraceMsg("{0} exception, {1}", WmiDataProviderName, ex.Message);

                                _exceptionHandler.BeginInvoke(this, ex,
                                    (result2) =>
                                    {
                                        _exceptionHandler.EndInvoke(result2);
                                    }, _exceptionHandler);
                            }
                        }, newSessionHandler);
                }
            }
        }

        /// <summary>
        /// Returns the live dictionary itself, not a copy, so callers see later additions.
        /// </summary>
        public IDictionary<string, string> sessionKeys
        {
            get
            {
                return _sessionKeyDictionary;
            }
        }

        public void Register(NewSessionHandler _queueHandler)
        {
            _newSessionHandlers += _queueHandler;
        }

        public void RefreshSessionKeys()
        {
            lock (_sessionKeyDictionary)
            {
                List<KeyValuePair<string, string>> newKeys;
                RefreshSessionKeys(out newKeys);
            }
        }

        private void RefreshSessionKeys(out List<KeyValuePair<string, string>> newKeys)
        {
            newKeys = new List<KeyValuePair<string,string>>();

            RegistryKey registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(_registryMonitorConfigSection.RegistryKey);

            if (registryKey == null)
            {
                PluginLog.TraceMsg("{0} no session keys found", WmiDataProviderName);
                return;
            }

            // Value names are the session ids and their data are the keys. An id already stored
            // keeps its first key even if the registry value later changes.
            foreach (string sessionId in registryKey.GetValueNames())
            {
                if (!_sessionKeyDictionary.ContainsKey(sessionId))
                {
                    string sessionKey = registryKey.GetValue(sessionId).ToString();
                    _sessionKeyDictionary.Add(sessionId, sessionKey);

                    newKeys.Add(new KeyValuePair<string, string>(sessionId, sessionKey));
                }
            }
        }
    }
}
