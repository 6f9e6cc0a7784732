/*
 * Works out how web browser redirection traffic is forwarded, from registry values and multimedia
 * policy, and tells registered observers whenever that result changes. start() sets WMI watchers
 * on the relevant registry values, builds the first settings, and then notifies observers. Each
 * change event builds a fresh PortForwardingPolicy and swaps it into the shared static instance
 * before observers are called. Registry values under the configuration or policies key win over
 * the multimedia policy. The opened registry key is cached in static fields until a registry
 * change event clears the cache.
 */
using System;
using System.Management;
using Microsoft.Win32;
using System.Security.Principal;
using Obrotro.GroupPolicy.GpfxObjects;
using Obrotro.GroupPolicy.GpfxObjects.Schemas;
using System.Collections.Generic;
using Obrotro.GalretiaCeip;
using Obrotro.Ica;

namespace Obrotro.HdxWebProxy
{
    /// <summary>
    /// Port Forwarding Policy class is used for policy management and configuration.
    /// The purpose of this class is to read the policies and set its member 
    /// variables accordingly. Infact various members functions for the class are implemented 
    /// to read policies and registry values for all port forwarding policies and configuration
    /// which are supported as on date. It also register for listener for any policy/registry
    /// change to notify the observer that policy changed and new one has been applied.
    /// Bool variable IsProxyAuthEnabled is used to get the proxy authentication mechanism.
    /// </summary>
    public class PortForwardingPolicy
    {
        /// <summary>
        /// Policies key, read only when the configuration key below cannot be opened, and also
        /// watched for changes.
        /// </summary>
        private const string m_serverRegKey = @"Software\Policies\Obrotro\HdxMediastream";
        /// <summary>
        /// Configuration key, tried first by initializeRegistryKey.
        /// </summary>
        private const string m_serverRegConfigurationKey = @"Software\Obrotro\HdxMediastream";
        public static string m_serverRegValue = "WebBrowserRedirectionProxyAddress";
        readonly static string m_proxyAuthRegValue = "WebBrowserRedirectionProxyAuth";
        /// <summary>
        /// When this value is true, plain http PAC or WPAD addresses count as PAC files, not only
        /// https ones.
        /// </summary>
        readonly static string m_allowNonTlsPacUriValue = "AllowNonTlsPacUri";

        /// <summary>
        /// Called once at the end of start() and again after every registry or policy change event,
        /// always after the new instance has been published.
        /// </summary>
        public interface Observer
        {
            void onPortForwardingPolicyLoaded();
        }

        /// <summary>
        /// Guarded by locking the list itself, because WMI events arrive on their own threads.
        /// </summary>
        static List<Observer> o_observers = new List<Observer>();

        // I/O cycles are fixed cost and limited resource
        // so read registry keys 1 time only
        static bool o_isInitializeRegKey = false;

        static ManagementEventWatcher o_localMachineServerPoliciesRegistryWatcher = null;
        static ManagementEventWatcher o_localMachineServerConfigurationRegistryWatcher = null;
        static ManagementEventWatcher o_localMachineServerRegistryWatcher = null;

        /// <summary>
        /// Key handle shared by every instance: opened by initializeRegistryKey and reused while
        /// o_isInitializeRegKey is true.
        /// </summary>
        static RegistryKey o_hKeyWebBrowserRedirection = null;
        /// <summary>
        /// Replaced as a whole by updateInstance and never changed in place, so a caller holding an
        /// older reference still sees a consistent set of values.
        /// </summary>
        static PortForwardingPolicy o_instance;
        /// <summary>
        /// Set only by getConfigValue_BrowserRedirectionPortForwardingMode: the original string for
        /// PAC and static modes, "direct" for DIRECT, and null for DISABLED.
        /// </summary>
        string m_webBrowserRedirectionAddress = null;
        /// <summary>
        /// Must be read before the address is classified, because checkValidPACFileAddress uses it.
        /// </summary>
        bool m_allowNonTlsPacUriRegistryValue = false;

        /// <summary>
        /// Keeps its default value when neither the registry nor the policy gives an address and
        /// reading the policy does not throw.
        /// </summary>
        public PortForwardingModeType portForwardingType { get; set; }
        public Boolean IsProxyAuthEnabled { get; set; } = false;
  
        public static void addObserver(Observer o)
        {
            lock (o_observers)
            {
                o_observers.Add(o);
            }
        }

        public static void removeObserver(Observer o)
        {
            lock (o_observers)
            {
                o_observers.Remove(o);
            }
        }

        /// <summary>
        /// Callbacks run while the list lock is held, so add and remove calls from other threads
        /// wait until every observer has been notified.
        /// </summary>
        static void notifyObservers()
        {
            lock (o_observers)
            {
                foreach (var o in o_observers)
                {
                    o.onPortForwardingPolicyLoaded();
                }
            }
        }

        /// <summary>
        /// The multimedia policy key is built per session, so Program.sessionID must already be set
        /// before start() runs.
        /// </summary>
        public static void start()
        {
            RegistryPathListener(ref o_localMachineServerConfigurationRegistryWatcher, Registry.LocalMachine, m_serverRegConfigurationKey, m_serverRegValue, galretiaMultimediaRegistryEvent);
            RegistryPathListener(ref o_localMachineServerRegistryWatcher, Registry.LocalMachine, m_serverRegKey, m_serverRegValue, galretiaMultimediaRegistryEvent);
            string multimediaPoliciesRegKey = String.Format(@"Software\Policies\Obrotro\{0}\User\MultimediaPolicies", Program.sessionID);
            RegistryPathListener(ref o_localMachineServerPoliciesRegistryWatcher, Registry.LocalMachine, multimediaPoliciesRegKey, "WebBrowserRedirectionProxy", galretiaMultimediaPolicyEvent);
            RegistryPathListener(ref o_localMachineServerConfigurationRegistryWatcher, Registry.LocalMachine, m_serverRegConfigurationKey, m_proxyAuthRegValue, galretiaMultimediaRegistryEvent);
            RegistryPathListener(ref o_localMachineServerRegistryWatcher, Registry.LocalMachine, m_serverRegKey, m_proxyAuthRegValue, galretiaMultimediaRegistryEvent);
            notifyObservers();
        }

        /// <summary>
        /// Subscribes to WMI RegistryValueChangeEvent for a single value and routes each event to
        /// regdelegate. On a ManagementException the error is only logged and no events arrive for
        /// that value.
        /// </summary>
        public static void RegistryPathListener(ref ManagementEventWatcher regWatcher, RegistryKey hive, string regPath, string regValue, RegDelegate regdelegate)
        {
            try
            {
                // For Registry.LocalMachine this gives "HKEY_LOCAL_MACHINE", which is the hive
                // name WMI expects.
                string regHive = hive.ToString();
                // RegistryValueChangeEvent cannot watch HKEY_CURRENT_USER, so the current user is
                // reached as HKEY_USERS\<user SID>\path instead.
                if (hive == Registry.CurrentUser)
                {
                    regHive = @"HKEY_USERS";
                    regPath = WindowsIdentity.GetCurrent().User.Value + @"\" + regPath;
                }
                //Query system for Registry changes
                WqlEventQuery Query = new WqlEventQuery(String.Format("SELECT * FROM RegistryValueChangeEvent WHERE Hive='{0}' AND KeyPath='{1}' AND ValueName='{2}'", regHive, regPath.Replace(@"\", @"\\"), regValue));
                //Set up watching for Registry changes using above query
                regWatcher = new ManagementEventWatcher(Query);
                // The handler runs on a WMI thread, not on the thread that called start().
                regWatcher.EventArrived += new EventArrivedEventHandler(regdelegate);
                //Start watching registry for chnages
                regWatcher.Start();
            }
            catch (ManagementException ex)
            {
                DebugLogger.instance.Emit(Guid.Empty, "Error occurred while trying to monitor registry: " + hive + regPath + regValue + "\nException: " + ex, CdfMsgType.ERROR);
            }
        }

        /// <summary>
        /// Has the same signature as EventArrivedEventHandler so that it can be wrapped in one.
        /// </summary>
        public delegate void RegDelegate(object sender, EventArrivedEventArgs e);

        /// <summary>
        /// A registry override changed, so the cached key is dropped first. Without that,
        /// initializeRegistryKey would hand back the old handle and the new values would not be
        /// read.
        /// </summary>
        public static void galretiaMultimediaRegistryEvent(object sender, EventArrivedEventArgs e)
        {

            DebugLogger.instance.Emit(Guid.Empty, "Registry override has changed", CdfMsgType.MESSAGE);
            o_isInitializeRegKey = false;
            o_hKeyWebBrowserRedirection = null;
            updateInstance();
            notifyObservers();
        }

        /// <summary>
        /// Policy values come through MultiMediaAccessors, so the cached registry key is kept here.
        /// </summary>
        static void galretiaMultimediaPolicyEvent(object sender, EventArrivedEventArgs e)
        {
            DebugLogger.instance.Emit(Guid.Empty, "Policy has changed", CdfMsgType.MESSAGE);
            updateInstance();
            notifyObservers();
        }

        /// <summary>
        /// Stops the watcher objects currently held in the three fields.
        /// </summary>
        public static void stop()
        {
            o_localMachineServerConfigurationRegistryWatcher.Stop();
            o_localMachineServerRegistryWatcher.Stop();
            o_localMachineServerPoliciesRegistryWatcher.Stop();
        }

        /// <summary>
        /// Built lazily on first read. The setter lets a caller replace the instance directly.
        /// </summary>
        public static PortForwardingPolicy instance
        {
            get
            {
                if (o_instance == null)
                {
                    updateInstance();
                }
                return o_instance;
            }
            set
            {
                o_instance = value;
            }
        }

        /// <summary>
        /// The new instance is fully read before it is published, so readers never see a
        /// half-filled one.
        /// </summary>
        static void updateInstance()
        {
            PortForwardingPolicy newInstance = new PortForwardingPolicy();
            newInstance.readPoliciesFromRegistry();
            o_instance = newInstance;
        }

        /// <summary>
        /// Reads from the current shared instance, not from this object, so a stale reference still
        /// returns the latest address.
        /// </summary>
        public virtual string getPacFileAddress()
        {
            return instance.m_webBrowserRedirectionAddress;
        }

        /// <summary>
        /// Order matters: AllowNonTlsPacUri is read first, then the address, then proxy auth. For
        /// the address and for auth, a value in the registry key wins and the multimedia policy is
        /// used only when that value is missing. If the key could not be opened,
        /// hKeyMultiMediaConfiguration is null and every read falls through to the policy.
        /// </summary>
        protected void readPoliciesFromRegistry()
        {
            RegistryKey hKeyMultiMediaConfiguration = initializeRegistryKey();  
            // Read Multimedia policies configuration options
            MultiMediaAccessors mm = new Obrotro.GroupPolicy.GpfxObjects.MultiMediaAccessors(Program.sessionID);

            object allowNonTlsPacUriRegValue = hKeyMultiMediaConfiguration?.GetValue(m_allowNonTlsPacUriValue);
            if (allowNonTlsPacUriRegValue != null)
            {
                m_allowNonTlsPacUriRegistryValue = Convert.ToBoolean(allowNonTlsPacUriRegValue);
            }

            object pacFileAddressRegValue = hKeyMultiMediaConfiguration?.GetValue(m_serverRegValue);
            if (pacFileAddressRegValue != null)
            {
                string pacFileRegAddressValue = Convert.ToString(pacFileAddressRegValue);
                // Passed by ref, but the method does not reassign it.
                this.portForwardingType = getConfigValue_BrowserRedirectionPortForwardingMode(ref pacFileRegAddressValue);
            }
            else
            {
                try
                {
                    string pacFileAddressValue = mm.WebBrowserRedirectionProxy;
                    // A null policy value leaves both the mode and the address unset, unlike an
                    // exception, which sets DISABLED.
                    if (pacFileAddressValue != null)
                    {
                        this.portForwardingType = getConfigValue_BrowserRedirectionPortForwardingMode(ref pacFileAddressValue);
                    }
                }
                catch (Exception ex)
                {
                    DebugLogger.instance.Emit(Guid.Empty, "Error occurred while trying to retrieve PAC file policy configuration: " + ex, CdfMsgType.ERROR);
                    m_webBrowserRedirectionAddress = null;
                    this.portForwardingType = PortForwardingModeType.DISABLED;
                }
            }

            object proxyAuthRegValue = hKeyMultiMediaConfiguration?.GetValue(m_proxyAuthRegValue);
            if (proxyAuthRegValue != null)
            {
                this.IsProxyAuthEnabled = Convert.ToBoolean(proxyAuthRegValue);
            }
            else
            {
                try
                {
                    this.IsProxyAuthEnabled = mm.WebBrowserRedirectionProxyAuth;
                }
                catch (Exception ex)
                {
                    DebugLogger.instance.Emit(Guid.Empty, "Error occurred while trying to retrieve proxy auth policy configuration: " + ex, CdfMsgType.ERROR);
                    this.IsProxyAuthEnabled = false;
                }
            }

            // When proxy auth is on, a usage value is recorded for the session's client type.
            if (this.IsProxyAuthEnabled)
            {
                SessionParametersAccessors sp = new SessionParametersAccessors(Program.sessionID);
                string galretiaSessionKey = sp.CtxSessionKey;
                int clientProductId = sp.ClientProductId;

                GalretiaCeipProv m_CeipProv = new GalretiaCeipProv();
                m_CeipProv.CeipSetStringValue("HDXMM_BCR_PF", galretiaSessionKey, "AuthDC", "1", CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE, clientProductId);
            }
        }
        
        public PortForwardingModeType getConfigValue_BrowserRedirectionPortForwardingMode(ref string webBrowserRedirectionAddress)
        {
            if (!String.IsNullOrEmpty(webBrowserRedirectionAddress))
            {
                string pacFileLowcaseAddress = webBrowserRedirectionAddress.ToLower();
                // Strip out the white spaces in the address
                pacFileLowcaseAddress = System.Text.RegularExpressions.Regex.Replace(pacFileLowcaseAddress, @"\s+", String.Empty);

                // Check for the Valid PACfile Address
                if (checkValidPACFileAddress(ref pacFileLowcaseAddress))
                {
                    // Stores the caller's original string, with its casing and spaces, not the
                    // normalized copy.
                    m_webBrowserRedirectionAddress = webBrowserRedirectionAddress;
                    return PortForwardingModeType.PACFILE;
                }
                else
                if (String.Equals(pacFileLowcaseAddress, "direct"))
                {
                    // Stores the normalized copy, so "  DIRECT " is kept as "direct".
                    m_webBrowserRedirectionAddress = pacFileLowcaseAddress;
                    return PortForwardingModeType.DIRECT;
                }
                else
                if (pacFileLowcaseAddress.StartsWith("http"))
                {
                    m_webBrowserRedirectionAddress = webBrowserRedirectionAddress;                    
                    return PortForwardingModeType.STATICCONFIGURATION;
                }
            }
            m_webBrowserRedirectionAddress = null;
            return PortForwardingModeType.DISABLED;
        }

        /// <summary>
        /// Expects an already lowercased, whitespace-free address. It accepts https, or http when
        /// the registry allows it, and only with a ".pac" or ".wpad.dat" suffix. Since "https" also
        /// starts with "http", the flag only changes the result for plain http.
        /// </summary>
        private bool checkValidPACFileAddress(ref string webBrowserRedirectionPACFileAddress)
        {
            if (String.IsNullOrEmpty(webBrowserRedirectionPACFileAddress))
            {
                return false;
            }
            else
            // To support only https in release phase
            if ((webBrowserRedirectionPACFileAddress.StartsWith("https") ||
                (m_allowNonTlsPacUriRegistryValue && webBrowserRedirectionPACFileAddress.StartsWith("http")))
                &&  (webBrowserRedirectionPACFileAddress.EndsWith(".pac") ||
                     webBrowserRedirectionPACFileAddress.EndsWith(".wpad.dat"))
                )
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the cached handle while o_isInitializeRegKey is true. Otherwise it opens the
        /// configuration key, then the policies key, both in the 64-bit registry view. When neither
        /// opens or an exception is thrown, it clears the flag and returns null, so the next call
        /// tries again.
        /// </summary>
        private static RegistryKey initializeRegistryKey()
        {
            if(o_isInitializeRegKey)
            {
                return o_hKeyWebBrowserRedirection;
            }
            // orphan reg keys
            if (o_hKeyWebBrowserRedirection != null)
            {
                // Closes the previous handle before a new one replaces it.
                o_hKeyWebBrowserRedirection.Close();
            }

            // read from old Obrotro configuration key
            RegistryKey hkml32_config = null;
            // read from mustard client policies key
            RegistryKey hkml32_currentUser_policies = null;
            o_isInitializeRegKey = true;
            try
            {
                // Registry64 makes a 32-bit process read the native 64-bit hive rather than the
                // redirected 32-bit one.
                hkml32_config = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(m_serverRegConfigurationKey);

                if (hkml32_config != null)
                {
                    o_hKeyWebBrowserRedirection = hkml32_config;
                    DebugLogger.instance.Emit(Guid.Empty, "//HKLM/Software/Obrotro/HdxMediastream Key found", CdfMsgType.MESSAGE);
                    return o_hKeyWebBrowserRedirection;
                }

                DebugLogger.instance.Emit(Guid.Empty, "HKEY_LOCAL_MACHINE Toro configuration key not opened ...this may be because this is a per-user client install", CdfMsgType.ERROR);

                hkml32_currentUser_policies = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(m_serverRegKey);

                if (hkml32_currentUser_policies != null)
                {
                    o_hKeyWebBrowserRedirection = hkml32_currentUser_policies;
                    DebugLogger.instance.Emit(Guid.Empty, @"//HKLM/Software/Policies/Obrotro/HdxMediastream Key found", CdfMsgType.MESSAGE);
                    return o_hKeyWebBrowserRedirection;
                }
                DebugLogger.instance.Emit(Guid.Empty, "HKEY_LOCAL_MACHINE Toro configuration key not opened ...this may be because this is a per-user client install", CdfMsgType.ERROR);
            }
            catch(Exception e)
            {
                DebugLogger.instance.Emit(Guid.Empty, "Error occurred while opening reg key: " + e, CdfMsgType.ERROR);
            }
            o_isInitializeRegKey = false;
            return null;

        }
    }


}
