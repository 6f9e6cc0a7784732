/*
 * Gathers USB redirection state for one session from four sources: base channel initialization
 * (service status, priority, component presence), USB group policy, removable drives mapped into
 * the session, and the newest redirector event log entry. The constructor reads each source inside
 * its own try block. A failure in one source only sets LastError and the others still run, and a
 * later failure overwrites an earlier message. The results are exposed through Policy, Enabled,
 * MappedUSBs and LastEventLogEntry, and all of them are filled during construction.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.Win32;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;
using Obrotro.GroupPolicy.GpfxObjects;
using Obrotro.GroupPolicy;
using GpAccessors;
using Obrotro.HDX.WMI.Provider.Interop;

namespace Obrotro.HDX.WMI.Provider.VC
{
    class USB : VirtualChannel
    {
        #region glolble variable
        /// <summary>
        /// The field starts as an empty entry and GetLastEventLogEntry never sets it to null, so
        /// LastEventLogEntry always returns an object.
        /// </summary>
        ObrotroEventLogEntry _logEntry = new ObrotroEventLogEntry();
        List<string> _mappedUSBs = new List<string>();
        #endregion
        /// <summary>
        /// This new Policy field hides the inherited priority Policy. Base Init still loads the
        /// inherited one through its own reference, while this field holds the per-session USB
        /// group policy.
        /// </summary>
        public _Policy Policy = new _Policy();
        #region Constructors
        public USB(SessionIdentifier sessionIdentifier)
        {
            FunctionTrace Tracer = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                GetLastEventLogEntry();
                // XD sessions use ObrotroRDR as the service behind the channel, and all other
                // session types use ObrotroRedirector; a missing session ID falls back to 0.
                if (Sessions.Instance.CurrentSessionType == SessionType.xd)
                {
                    Init("USB", "CTXGUSB", "ObrotroRDR", sessionIdentifier.ID ?? 0);
                }
                else
                {
                    Init("USB", "CTXGUSB", "ObrotroRedirector", sessionIdentifier.ID ?? 0);
                }
            }
            catch (Exception ex)
            {
                this.LastError = ex.Message;
                Tracer.Except(ex);
            }
            try
            {
                Policy.Load(sessionIdentifier.ID ?? 0);
                // Enabled follows the AllowUSBSupport policy; if Policy.Load throws, _enabled
                // keeps the inherited default of true.
                _enabled=Policy.AllowUSBSupport;
            }
            catch (Exception ex)
            {
                this.LastError = ex.Message;
                Tracer.Except(ex);
            }
            try
            {
                LoadMappedUSBs(sessionIdentifier.ID ?? 0);
            }
            catch (Exception ex)
            {
                this.LastError = "Fail to intialize USB configuration reader module: " + ex.Message;
                Tracer.Except(ex);
            }
            Tracer.Exit();
        }
        #endregion

        /// <summary>
        /// Builds the list in two passes. The first pass collects the default value of each subkey
        /// under the session's UNCLinks key. The second looks each value up under the user's
        /// Software\Classes\CLSID and keeps that key's default value when its text contains
        /// Removable.
        /// </summary>
        private void LoadMappedUSBs(UInt32 sessionID)
        {
            FunctionTrace Tracer = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // The list is cleared first so that a repeated call replaces it instead of appending;
            // if the UNCLinks key is absent, the list stays empty.
            _mappedUSBs.Clear();
            try
            {
                List<string> key_list = new List<string>();
                using (RegistryKey InfoKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\SessionInfo\" + sessionID + @"\Obrotro\UNCLinks", false))
                {
                    if (null != InfoKey)
                    {
                        foreach (string keyName in InfoKey.GetSubKeyNames())
                        {
                            using (RegistryKey uncLinksKey = InfoKey.OpenSubKey(keyName.ToString()))
                            {
                                if (null != uncLinksKey)
                                {
                                    key_list.Add((string)uncLinksKey.GetValue(String.Empty));
                                }
                            }
                        }
                    }
                }
                foreach (string keyName in key_list)
                {
                    using (RegistryKey subkey = Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID\" + keyName, false))
                    {
                        if (null != subkey)
                        {
                            string value = (string)subkey.GetValue(String.Empty);
                            if (value.Contains("Removable"))
                            {
                                _mappedUSBs.Add(value);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a default value that is not a string, stops the scan and
                // keeps the drives found so far; the error is only traced and does not reach
                // LastError.
                Tracer.Log("Fail to get mapped USB: " + ex.Message);
            }
            Tracer.Exit();
        }

        #region Public Properties

        public string[] MappedUSBs
        {
            get
            {
                // ToArray builds a new array on each call, so changing the returned array does not
                // touch the internal list.
                return _mappedUSBs.ToArray();
            }
        }
        public ObrotroEventLogEntry LastEventLogEntry
        {
            get
            {
                return _logEntry;
            }
        }
        #endregion
        #region Private members

        /// <summary>
        /// Gets the last log entry. This is a workaround for logs from rdr, which does not 
        /// work on 2008 system
        /// </summary>
        void GetLastEventLogEntry()
        {
            // new Version(6, 0) leaves the build undefined, so any 6.0 or later version that
            // carries a build number compares greater and reads the Admin channel. Other versions
            // read the Application log, through the legacy reader unless the version equals 5.0
            // with Service Pack 3.
            OperatingSystem os = System.Environment.OSVersion;
            if (os.Version > new Version(6, 0))
            {
                _logEntry = ObrotroEventLog.GetLastEvent("Obrotro-Device-Redirector/Admin", "Obrotro-Device-Redirector");
            }
            else if (os.Version == new Version(5, 0) && os.ServicePack == "Service Pack 3")
            {
                _logEntry = ObrotroEventLog.GetLastEvent("Application", "Obrotro-Device-Redirector");
            }
            else
            {
                _logEntry = ObrotroEventLog.GetLastEventLogLegacy("Application", "Obrotro-Device-Redirector");
            }
            // A lookup that finds nothing is replaced by an empty entry instead of null.
            if (null == _logEntry)
            {
                _logEntry = new ObrotroEventLogEntry();
            }
        }
        #endregion
        #region Additional class
        internal class _Policy
        {
            List<string> _redirectionRules = new List<string>();
            public bool AllowUSBSupport { get; set; }
            public bool AllowPNPRedirection { get; set; }
            public string[] RedirectionRules
            {
                get { return _redirectionRules.ToArray(); }
            }
            /// <summary>
            /// The rules are cleared first so that reloading does not duplicate them, then the two
            /// switches and the device rules for the given session are copied in the order the
            /// accessor returns them.
            /// </summary>
            public void Load(UInt32 sessionID)
            {
                _redirectionRules.Clear();
                VirtualChannelAccessors gp = new VirtualChannelAccessors((int)sessionID);
                AllowUSBSupport = gp.AllowUSBSupport;
                AllowPNPRedirection = gp.AllowPNPRedirection;
                foreach (string Rule in gp.USBDeviceRules)
                    _redirectionRules.Add(Rule);
            }
        }
        #endregion
    }
}
