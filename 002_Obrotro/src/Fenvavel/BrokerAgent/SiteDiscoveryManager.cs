#pragma warning disable 1591 // Suppress missing comments IDE warnings, for now.

namespace Obrotro.Fenvavel.BrokerAgent
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Security.Principal;
    using System.ServiceModel;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using System.Xml.Serialization;

    using Obrotro.Fenvavel.ADSupport;
    using Obrotro.Fenvavel.BrokerAgentUtilities;
    using Obrotro.Fenvavel.FenvavelUtilities;
    using Obrotro.Fenvavel.Protocol.Cbp;

    using Log = Obrotro.Fenvavel.FenvavelUtilities.Log;

    /// <summary>
    /// To Discover Controller
    /// </summary>
    public class SiteDiscoveryManager : ServiceAuthorizationManager
    {
        /// <summary>
        /// This String contains any IP address that could not be found.
        /// </summary>
        public const string UnknownIpAddress = "<Unknown IP>";

        /// <summary>
        /// This String contains any host/machine name that could not be found or resolved.
        /// </summary>
        public const string UnknownAddress = "<Unknown>";

        /// <summary>
        /// This variable stores Obrotro InformationManager class object.
        /// </summary>
        private readonly IInformationManager m_InformationManager;

        /// <summary>
        /// This variable will store Service Authorization manager object (of type ServiceAuthorizationManager)
        /// </summary>
        private ServiceAuthorizationManager m_ServiceAuthorizationManager;

        /// <summary>
        /// Filename to store dynamic (auto updated) list of DDCs and its SIDs.
        /// </summary>
        private static string SavedListsFileName { get; set; }

        /// <summary>
        /// This list contains all group of list of DDCs (Used when no authentication during registry based controller discovery is involved)
        /// </summary>
        private readonly List<string> m_GroupsOfListOfDDCs = new List<string>();

        /// <summary>
        /// This Dictionary contains dynamic list (auto updated) of Controller/Ddc-names and its SIDs.
        /// </summary>
        private readonly Dictionary<string, RegistrarHostEntry> m_HostEntryByEndpointAddress = new Dictionary<string, RegistrarHostEntry>();

        /// <summary>
        /// This list contains all group of list of DDCs (Used when authentication is involved during registry based controller discovery)
        /// </summary>
        private IList<List<string>> m_AutoGroupOfDDCs = new List<List<string>>();

        /// <summary>
        /// Initializes a new instance of the <see cref="SiteDiscoveryManager"/> class.
        /// </summary>
        /// <param name="informationManager">Information manager instance</param>
        public SiteDiscoveryManager(IInformationManager informationManager)
        {
            this.m_InformationManager = informationManager;
            // SavedListsFileName is static, so whichever instance was constructed last sets the
            // file name for every instance.
            SavedListsFileName = "SavedListOfDdcsSids.xml";

            // Make an exception for SimAVD as they all run on same machine
            if (informationManager.VdaExecutionModeValue == VdaExecutionMode.SimulatedSecondary)
            {
                var extension = Path.GetExtension(SavedListsFileName);
                var fileNameOnly = Path.GetFileNameWithoutExtension(SavedListsFileName);

                // In SimulatedSecondary mode several agents share one machine, so the computer SID
                // goes into the file name to keep each agent's saved list apart. For example,
                // "SavedListOfDdcsSids.xml" becomes "SavedListOfDdcsSids-S-1-5-21-...-.xml". The
                // extension keeps its dot, so a dash comes before ".xml".
                SavedListsFileName = string.Format(
                    CultureInfo.InvariantCulture, 
                    "{0}-{1}-{2}", 
                    fileNameOnly, 
                    this.m_InformationManager.ComputerSID, 
                    extension);
            }
        }

        /// <summary>
        /// Get current dynamically updating list of controller hosts and SIDs
        /// </summary>
        public Dictionary<string, RegistrarHostEntry> HostEntryByEndPointAddressDictionary
        {
            get
            {
                // A copy is returned so callers cannot change the internal map. The copy is made
                // without taking the lock.
                return new Dictionary<string, RegistrarHostEntry>(this.m_HostEntryByEndpointAddress);
            }
        }

        /// <summary>
        /// This function starts discovery of controllers depending on the discovery mechanism and how the VDA is configured.
        /// </summary>
        /// <param name="registrationDelayInMs">Delay Time in MiliSecs after initilizing instance of Ad Support Provider</param>
        /// <param name="skipAutoListOfDDCs">A boolean value to skip auto list of DDCs; when true, it enumerates first set of DDCs from
        ///  auto updated list of DDCs. This is used mostly during controller failover messages.</param>
        /// <param name="badControllers">To store list of broker that failed registration</param>
        /// <returns>Returns Site Information containing ADSupport Provider object and controller endpoint address</returns>
        public SiteInformation FindControllers(int registrationDelayInMs, bool skipAutoListOfDDCs, out List<string> badControllers)
        {
            IADSupportProvider provider = this.m_InformationManager.AdProvider;
            IADSupportProvider originalProvider = null;
            var farmInfo = new SiteInformation();

            badControllers = null;
            Log.TraceEntryExit("FindControllers - entry");

            try
            {
                IList<List<string>> groupsOfDDCs;
                IList<string> listIfSids;
                ReadOnlyCollection<string> ddcs;
                ReadOnlyCollection<string> ddcSids;

                //// if we are in auto fail-over mode and not currently processing a fail-over notification then try to resolve to auto updated list of DDCs
                if (this.m_InformationManager.EnableAutoUpdateOfControllers && !skipAutoListOfDDCs
                    && this.RestoreListOfDDCsListOfSids(out groupsOfDDCs, out listIfSids))
                {
                    Log.TraceMsg("==>> FindControllers: AUTO-ListOfDDCs / ListOfSIDs");

                    ddcs = this.SingleSetOfAutoUpdateListOfDDCs(groupsOfDDCs);
                    ddcSids = new ReadOnlyCollection<string>(listIfSids);
                    farmInfo.FarmDiscoveryMethod = FarmDiscoveryMethod.AutoListOfDDCs;
                }
                else
                {
                    Log.TraceMsg("==>> FindControllers: REGISTRY based ListOfDDCs");

                    ddcs = this.SingleSetOfListOfDdcs();
                    ddcSids = this.m_InformationManager.HardCodedSids;
                    farmInfo.FarmDiscoveryMethod = FarmDiscoveryMethod.RegistryBasedFarm;
                }

                string farmBaseOu;
                // The order of precedence is a DDC list (auto or registry), then the OU, then the
                // ini file. A later source is consulted only when every earlier one is missing.
                if (ddcs != null)
                {
                    Log.TraceMsg("FindControllers ENUMERATE ListOfDDCs: {0}, {1}", ddcs.Count, string.Join(",", ddcs));
                    this.ProcessListOfDDCs(ddcs, ddcSids, ref provider, out originalProvider, out farmBaseOu);
                }
                else
                {
                    //// check for farm base ou
                    farmBaseOu = this.m_InformationManager.OrganizationalUnitGuid;
                    if (!string.IsNullOrEmpty(farmBaseOu))
                    {
                        Log.TraceMsg("==>> FindControllers: OU BASE Farm {0}", farmBaseOu);
                        this.ProcessFarmOu(ref provider, ref originalProvider, ref farmBaseOu, registrationDelayInMs);
                        farmInfo.FarmDiscoveryMethod = FarmDiscoveryMethod.OuBaseFarm;
                    }
                    else
                    {
                        //// check for list of DDCs
                        ddcs = this.m_InformationManager.ProcessIniFileListOfDDCs;
                        if (ddcs != null)
                        {
                            Log.TraceMsg("==>> FindControllers: c:\\PERSONALITY.INI - ListOfDDCs: {0}, {1}",
                                ddcs.Count,
                                string.Join(",", ddcs));

                            var iniSids = this.m_InformationManager.ProcessIniFileListOfSids;
                            // iniSids may be null or empty here. It is passed to ProcessListOfDDCs
                            // as it is.
                            if (iniSids?.Count > 0)
                            {
                                Log.TraceMsg("                                         - ListOfSIDs: {0}, {1}", iniSids.Count, string.Join(",", iniSids));
                            }

                            this.ProcessListOfDDCs(ddcs, iniSids, ref provider, out originalProvider, out farmBaseOu);
                            farmInfo.FarmDiscoveryMethod = FarmDiscoveryMethod.IniFileListOfDDCs;
                        }
                        else
                        {
                            // With no source at all, the current provider is disposed further
                            // down, AdProvider becomes null, and CheckAccessCore denies every
                            // call.
                            originalProvider = provider;
                            provider = null;
                            this.m_ServiceAuthorizationManager = null;
                        }
                    }
                }

                //// Construct registrar names and validate endpoint addresses
                if (provider != null) //// AD-less environment may not have provider
                {
                    // The authorization manager is rebuilt from whichever provider this discovery
                    // produced, so the rules for incoming calls follow the latest controller set.
                    this.m_ServiceAuthorizationManager = provider.Farm.ServerAuthorisationManager(this.UnauthorizedUserHandler);

                    //// Find controller endpoints and keep it as  a list of endpoint reference
                    this.m_InformationManager.FarmBaseOUGuid = farmBaseOu;
                    var farmControllers = provider.Farm.FindControllers();
                    if (farmControllers != null)
                    {
                        var endpointAddressesWithSid = new List<KeyValuePair<string, SecurityIdentifier>>();
                        var controllersEndpoints = new List<EndpointReference>();
                        foreach (var farmController in farmControllers)
                        {
                            // Only the first registrar of each controller is used. Controllers
                            // whose first registrar has no address are skipped entirely.
                            if (farmController.ControllerRegistrarInfo.Count > 0)
                            {
                                if (string.IsNullOrEmpty(farmController.ControllerRegistrarInfo[0].Address))
                                {
                                    Log.TraceErr("Controller '{0}' contains registrar with null/empty endpoint address", farmController.ControllerName);
                                    continue;
                                }

                                var controllerEndpointReference = new EndpointReference()
                                {
                                    Address = farmController.ControllerRegistrarInfo[0].Address,
                                    Binding = farmController.ControllerRegistrarInfo[0].Binding,
                                    Contract = farmController.ControllerRegistrarInfo[0].Contract
                                };

                                controllersEndpoints.Add(controllerEndpointReference);
                                // The endpoint address is paired with its SID here so that
                                // ConstructAndResolveRegistrarNames can store both in the host
                                // entry.
                                endpointAddressesWithSid.Add(new KeyValuePair<string, SecurityIdentifier>(controllerEndpointReference.Address, farmController.ControllerSid));
                            }
                            else
                            {
                                Log.TraceMsg("Ignoring controller {0} as no registrar info", farmController.ControllerName);
                            }
                        }

                        farmInfo.ControllerList = controllersEndpoints;

                        //// Create string of Controllers. From this string we determine how to route the commands.
                        string controllers = this.ConstructAndResolveRegistrarNames(endpointAddressesWithSid, out badControllers);

                        Log.TraceMsg("=========>>>>> Attempting registration with following controller(s): {0}", controllers);
                    }
                    else if (!this.m_InformationManager.WebSocketEnabled && !this.m_InformationManager.NonDomainJoinedMode)
                    {
                        Log.TraceMsg("==>> FindControllers: No valid AD controllers found.");
                    }

                    // ListOfDdcs and ListOfSids are filled only when a provider exists. Otherwise
                    // they keep their defaults.
                    farmInfo.ListOfDdcs = ddcs != null ? string.Join(",", ddcs) : string.Empty;
                    farmInfo.ListOfSids = ddcSids != null ? string.Join(",", ddcSids) : string.Empty;
                }

                //// Update input ADSupport provider object with latest one if available
                this.m_InformationManager.AdProvider = provider;

                //// dispose of any orginal provider
                if (originalProvider != null)
                {
                    originalProvider.Dispose();
                }

                //// Override the discovered registration endpoint if websocket is configured
                if (this.m_InformationManager.WebSocketEnabled || this.m_InformationManager.NonDomainJoinedMode)
                {
                    //// Read the web socket settings from registry
                    using (var registryKey = new Win32Registry().LocalMachine.OpenSubkey("SYSTEM\\CurrentControlSet\\Services\\ObrotroBrokerAgent\\WebSocket"))
                    {
                        if (registryKey != null)
                        {
                            farmInfo.WebSocketHostAddress = (string)registryKey.GetValue("SiteAddress", null);
                            Log.TraceMsg("=========>>>>> Attempting registration with following controller(s) with websocket: {0}", farmInfo.WebSocketHostAddress);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("FindControllers Failed: {0}", e);
            }

            Log.TraceEntryExit("FindControllers - exit");
            return farmInfo;
        }

        /// <summary>
        /// To reset SAM provider after failover message using new hostnames that can be remotely via discovery messge.
        /// </summary>
        /// <param name="listOfDDCs">List of DDCs</param>
        /// <param name="listIfSids">List of SIDs</param>
        public void ResetListOfDdcSamProvider(IList<string> listOfDDCs, IList<string> listIfSids)
        {
            Log.TraceEntryExit("ResetListOfDdcSamProvider - entry");

            IADSupportProvider provider = this.m_InformationManager.AdProvider;
            IADSupportProvider originalProvider;
            string farmBaseOu;

            var ddcs = new ReadOnlyCollection<string>(listOfDDCs);
            var ddcSids = new ReadOnlyCollection<string>(listIfSids);
            // ProcessListOfDDCs always creates a new registry-based provider, so provider.Farm is
            // set on the next line. The old provider is not disposed here and is not stored in
            // AdProvider.
            this.ProcessListOfDDCs(ddcs, ddcSids, ref provider, out originalProvider, out farmBaseOu);

            this.m_ServiceAuthorizationManager = provider.Farm.ServerAuthorisationManager(this.UnauthorizedUserHandler);

            Log.TraceEntryExit("ResetListOfDdcSamProvider - exit");
        }

        /// <summary>
        /// To find registrar host entry for given endpoint address
        /// </summary>
        /// <param name="endpointAddress"></param>
        /// <returns></returns>
        public RegistrarHostEntry FindRegistrarHostEntry(string endpointAddress)
        {
            RegistrarHostEntry hostEntry;

            // The dictionary is also written from the parallel resolution loop, so lookups and
            // adds go through the same lock.
            lock (this.m_HostEntryByEndpointAddress)
            {
                if (!this.m_HostEntryByEndpointAddress.TryGetValue(endpointAddress, out hostEntry))
                {
                    hostEntry = new RegistrarHostEntry(endpointAddress);
                    this.m_HostEntryByEndpointAddress.Add(endpointAddress, hostEntry);
                }
            }

            return hostEntry;
        }

        /// <summary>
        /// Validates the list of DDCs and SIDs
        /// </summary>
        /// <param name="listOfDDCs">List of DDCs</param>
        /// <param name="listOfSids">List of SIDs</param>
        /// <returns>Returns the List of DDC and SID with its count. 
        /// Details at <c>ValidateListOfDdcSidResult</c> enum</returns>
        public static ValidateListOfDdcSidResult ValidateListOfDdcsSids(IList<string> listOfDDCs, IList<string> listOfSids)
        {
            // Null lists, an empty DDC list, or more DDCs than SIDs all count as NotPresent. Any
            // null or empty entry in either list makes the result PresentButIncorrect.
            if (listOfDDCs != null && listOfSids != null && listOfDDCs.Count > 0 && listOfDDCs.Count <= listOfSids.Count)
            {
                var emptyDataPresent = listOfDDCs.Any(string.IsNullOrEmpty) || listOfSids.Any(string.IsNullOrEmpty);

                if (emptyDataPresent)
                {
                    return ValidateListOfDdcSidResult.PresentButIncorrect;
                }

                return ValidateListOfDdcSidResult.Present;
            }

            return ValidateListOfDdcSidResult.NotPresent;
        }

        /// <summary>
        /// To check Saved List of Ddcs/Sids data is exist
        /// </summary>
        /// <returns>Returns whether Saved List of Ddcs/Sids data is exist</returns>
        public bool DoesPersistListOfDDCsListOfSidsExist()
        {
            return File.Exists(Path.Combine(this.m_InformationManager.PersistentDataLocation, SavedListsFileName));
        }

        #region Private Methods

        /// <summary>
        /// To read saved dynamic list of DDCs/Sids for auto update (failover) mode
        /// </summary>
        /// <param name="groupsOfDDCs">Output list of DDCs</param>
        /// <param name="listIfSids">Output list of sids</param>
        /// <returns>Returns true when successfull otherwise false</returns>
        private bool RestoreListOfDDCsListOfSids(out IList<List<string>> groupsOfDDCs, out IList<string> listIfSids)
        {
            var success = this.RestoreListOfDDCsListOfSids(out groupsOfDDCs, out listIfSids, out var nonAutoListOfDdcsOrOu, out var nonAutoListOfDdcsMethod);

            string currentNonAutoListOfDdcsOrOu;
            switch (nonAutoListOfDdcsMethod)
            {
                case FarmDiscoveryMethod.OuBaseFarm:
                    currentNonAutoListOfDdcsOrOu = this.m_InformationManager.OrganizationalUnitGuid;
                    break;
                case FarmDiscoveryMethod.RegistryBasedFarm:
                    var registry = this.SingleSetOfListOfDdcs();
                    currentNonAutoListOfDdcsOrOu = registry != null && registry.Count > 0 ? String.Join(",", registry) : string.Empty;
                    break;
                case FarmDiscoveryMethod.IniFileListOfDDCs:
                    var iniFile = this.m_InformationManager.ProcessIniFileListOfDDCs;
                    currentNonAutoListOfDdcsOrOu = iniFile != null && iniFile.Count > 0 ? String.Join(",", iniFile) : string.Empty;
                    break;
                case FarmDiscoveryMethod.NoDiscovery:
                default:
                    currentNonAutoListOfDdcsOrOu = string.Empty;
                    break;
            }

            // A saved auto-updated list is trusted only while the source it came from is
            // unchanged. The comparison is case-insensitive under the current culture. An empty
            // current source never invalidates the saved list.
            if (!String.IsNullOrEmpty(currentNonAutoListOfDdcsOrOu)
                && String.Compare(currentNonAutoListOfDdcsOrOu, nonAutoListOfDdcsOrOu, StringComparison.CurrentCultureIgnoreCase) != 0)
            {
                success = false;
                // Clearing the registry queue makes the next SingleSetOfListOfDdcs call re-read
                // the changed registry value.
                this.ResetGroupsOfListOfDDCs();
                Log.TraceMsg("SiteDiscoveryManager.RestoreListOfDDCsListOfSids: IGNORING Auto-List-Of-DDCs, use changed method: {0}, DDCs: {1}, Org DDCs: {2}",
                    nonAutoListOfDdcsMethod,
                    currentNonAutoListOfDdcsOrOu,
                    nonAutoListOfDdcsOrOu);
            }

            return success;
        }
        
        /// <summary>
        /// To read saved dynamic list of DDCs/Sids for auto update (failover) mode and other settings
        /// </summary>
        /// <param name="groupsOfDDCs">Output list of DDCs</param>
        /// <param name="listIfSids">Output list of sids</param>
        /// <param name="nonAutoListOfDdcsOrOu">The non-auto list of DDCs or OU advertised at the time of the last IsCurrent.</param>
        /// <param name="nonAutoListOfDDCsMethod">The non-auto list of DDC method.</param>
        /// <returns>Returns true when successfull otherwise false</returns>
        private bool RestoreListOfDDCsListOfSids(out IList<List<string>> groupsOfDDCs, out IList<string> listIfSids, out string nonAutoListOfDdcsOrOu, out FarmDiscoveryMethod nonAutoListOfDDCsMethod)
        {
            bool success = false;
            groupsOfDDCs = null;
            listIfSids = null;
            nonAutoListOfDdcsOrOu = string.Empty;
            nonAutoListOfDDCsMethod = FarmDiscoveryMethod.NoDiscovery;

            // Try to read last know list with saved timestamp
            try
            {
                var fileName = Path.Combine(this.m_InformationManager.PersistentDataLocation, SavedListsFileName);
                Log.TraceMsg("SiteDiscoveryManager.RestoreListOfDDCsListOfSids: Using Persisted data from:{0}", fileName);

                if (File.Exists(fileName))
                {
                    ListOfDDcsListIfSids persistedDdcList;

                    // Try to read it 
                    using (TextReader tr = new StreamReader(fileName))
                    {
                        string filedata = tr.ReadToEnd();
                        try
                        {
                            persistedDdcList = SerializationSupport.Deserialize<ListOfDDcsListIfSids>(filedata);
                            persistedDdcList.UpdateLists();
                        }
                        catch (Exception ex)
                        {
                            Log.TraceErr("SiteDiscoveryManager:RestoreListOfDDCsListOfSids - file was saved in old format, reading legacy way - Exception={0}", ex);
                            XmlSerializer s = new XmlSerializer(typeof(ListOfDDcsListIfSids));
                            using (TextReader tr2 = new StringReader(filedata))
                            {
                                persistedDdcList = (ListOfDDcsListIfSids)s.Deserialize(tr2);
                                persistedDdcList.UpdateLists();
                            }

                            tr.Close();
                            using (TextWriter writer = new StreamWriter(fileName))
                            {
                                writer.Write(SerializationSupport.Serialize<ListOfDDcsListIfSids>(persistedDdcList));
                            }
                        }
                    }

                    groupsOfDDCs = persistedDdcList.GroupsOfDDCs;
                    listIfSids = persistedDdcList.ListOfSids;
                    nonAutoListOfDdcsOrOu = persistedDdcList.NonAutoListOfDDCsOrOu;
                    nonAutoListOfDDCsMethod = persistedDdcList.NonAutoListOfDDCsMethod;
                    // This is the same rule as ValidateListOfDdcsSids: at least one DDC, and no
                    // more DDCs than SIDs.
                    if (persistedDdcList.ListOfDDCs.Count > 0 && persistedDdcList.ListOfDDCs.Count <= listIfSids.Count)
                    {
                        success = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.TraceErr("SiteDiscoveryManager.RestoreListOfDDCsListOfSids: Failed, Exception:{0}", ex);
            }

            return success;
        }

        /// <summary>
        /// Processes the list of controllers that are in the registry that the SAM provider object will use.
        /// </summary>
        /// <param name="ddcs">List of DDCs to use</param>
        /// <param name="ddcSids">List of controllers to use</param>
        /// <param name="provider">Original SAM provider that populates the new SAM provider object</param>
        /// <param name="originalProvider"> The original SAM provider if exists. Null otherwise</param>
        /// <param name="farmBaseOU">farm Base OU</param>
        private void ProcessListOfDDCs(
            ReadOnlyCollection<string> ddcs,
            ReadOnlyCollection<string> ddcSids,
            ref IADSupportProvider provider,
            out IADSupportProvider originalProvider,
            out string farmBaseOU)
        {
            farmBaseOU = null;
            Log.TraceMsg("ProcessListOfDDCs: found hard-coded list of DDCs: {0}, {1}", ddcs.Count, string.Join(",", ddcs));

            originalProvider = provider;
            // The incoming provider is handed back as originalProvider, and the caller is
            // responsible for disposing it.
            provider = ADSupport.CreateVdaRegistryBasedProvider();

            ((VdaRegistryBasedFarm)provider.Farm).Initialize(
                ddcs, 
                this.m_InformationManager.HardCodedControllerPort, 
                ddcSids, 
                this.m_InformationManager.EndpointPattern,
                this.m_InformationManager.SupportMultipleForestEnvironment,
                this.m_InformationManager.SupportMultipleForestDDCLookup,
                this.m_InformationManager.UseCnameLookup,
                this.m_InformationManager.CNameSuppressOrgFqdnLookup,
                this.m_InformationManager.DisableDDCWildcardLookup);
        }

        /// <summary>
        /// Process farm OU controllers
        /// </summary>
        /// <param name="provider">Original SAM provider that populates the new SAM provider object</param>
        /// <param name="originalProvider">Original SAM provider</param>
        /// <param name="farmBaseOu">Guid of farm Base OU</param>
        /// <param name="registrationDelayInMs">Delay after instantiating IADSupportProvider instance before attempting to get controller endpoints</param>
        private void ProcessFarmOu(
            ref IADSupportProvider provider,
            ref IADSupportProvider originalProvider,
            ref string farmBaseOu,
            int registrationDelayInMs)
        {
            //// Found farm base organizational unit
            Log.TraceMsg("ProcessOu: Found base OU {0}", farmBaseOu);

            // Errors are swallowed. If CreateProvider throws, provider keeps its old value. If
            // FindFarmByGuid throws, the new provider is kept.
            try
            {
                var newProvider = ADSupport.CreateProvider();
                originalProvider = provider;
                provider = newProvider;
                provider.FindFarmByGuid(farmBaseOu);
            }
            catch
            {
                //// We continue using the original provider if the new provider fails to connect to a controller
            }
        }

        private void UnauthorizedUserHandler(string controllerSid, string controllerName, string machineIP)
        {
        }

        /// <summary>
        /// To construct and resolve registrar name
        /// </summary>
        /// <param name="endpointAddresses">A list of endpoint address</param>
        /// <param name="badControllersOutput">To store a list of broker that failed registration</param>
        /// <returns>Returns the registrar name of given endpoint address; it returns empty string when failed</returns>
        private string ConstructAndResolveRegistrarNames(IEnumerable<KeyValuePair<string, SecurityIdentifier>> endpointAddresses, out List<string> badControllersOutput)
        {
            bool useIpv6Registration;
            string ipv6SubnetMask;
            var badControllers = new List<string>();

            Log.TraceEntryExit("ConstructAndResolveRegistrarNames - entry");

            try
            {
                // Any failure reading the IPv6 settings falls back to IPv4 registration.
                useIpv6Registration = this.m_InformationManager.QueryIpv6Settings(out ipv6SubnetMask);
            }
            catch
            {
                useIpv6Registration = false;
                ipv6SubnetMask = string.Empty;
            }

            //// Construct a string with all the hosts(Controllers) {hostname1 (ip1), hostname2 (ip2)}
            var registrars = new System.Text.StringBuilder();
            uint primaryIPv4AsInt = 0;
            uint primaryIPv4MaskAsInt = 0;

            // The primary IPv4 address is needed only for the IPv4 subnet match, so it is not
            // looked up in IPv6 mode.
            if (!useIpv6Registration)
            {
                GetPrimaryIPv4AndMask(out primaryIPv4AsInt, out primaryIPv4MaskAsInt);
            }

            // Controllers are resolved in parallel, so the shared list, dictionary and string
            // builder are each changed only under a lock. The order of names in the returned
            // string can differ from one run to the next.
            Parallel.ForEach(endpointAddresses, (endpointAddress) =>
            {
                //// these will be thread-safe
                string ipAddress = null;
                string hostName = null;

                try
                {
                    var uri = new Uri(endpointAddress.Key);

                    try
                    {
                        var hostEntry = Dns.GetHostEntry(uri.Host);
                        hostName = hostEntry.HostName;
                        ipAddress = DetermineCorrectIpAddress(hostEntry, useIpv6Registration, ipv6SubnetMask, primaryIPv4AsInt, primaryIPv4MaskAsInt);
                        Log.TraceMsg("ConstructAndResolveRegistrarNames: Using IP Addresses; IP {0}, Hostname {1}, m_UseIpv6Registration = {2}", ipAddress, hostName, useIpv6Registration);
                    }
                    catch (Exception ex)
                    {
                        Log.TraceErr("Error when trying obtain host name and resolve ip address of the host from endpoint addresses '{0}'. Error details: {1}", endpointAddress.Key, ex);
                        // When DNS fails, the URI host is recorded as the name and reported as a
                        // bad controller. An address that is not a valid URI is logged only and is
                        // not added to badControllers.
                        hostName = uri.Host;

                        lock (badControllers)
                        {
                            badControllers.Add(hostName);
                        }
                    }
                }
                catch (UriFormatException ex)
                {
                    Log.TraceErr("The endpoint address '{0}' is not a valid uri. Error details {1}", endpointAddress.Key, ex);
                }
                finally
                {
                    // The finally block guarantees every endpoint gets a host entry and a string
                    // entry, with placeholder values when resolution failed.
                    if (string.IsNullOrEmpty(hostName))
                    {
                        hostName = UnknownAddress;
                    }

                    if (string.IsNullOrEmpty(ipAddress))
                    {
                        ipAddress = UnknownIpAddress;
                    }
                }

                // Entries are updated in place rather than replaced, so RegistrarHostEntry
                // instances already returned by FindRegistrarHostEntry see the new name, IP and
                // SID.
                lock (this.m_HostEntryByEndpointAddress)
                {
                    if (!this.m_HostEntryByEndpointAddress.TryGetValue(endpointAddress.Key, out var hostEntry))
                    {
                        hostEntry = new RegistrarHostEntry();
                        this.m_HostEntryByEndpointAddress.Add(endpointAddress.Key, hostEntry);
                    }

                    hostEntry.HostName = hostName;
                    hostEntry.IPAddress = ipAddress;
                    hostEntry.Sid = endpointAddress.Value;
                }

                lock (registrars)
                {
                    if (registrars.Length > 0)
                    {
                        registrars.Append(", ");
                    }

                    registrars.AppendFormat(
                        CultureInfo.InvariantCulture, "{0} ({1})", hostName, ipAddress);
                }
            });

            badControllersOutput = badControllers;

            Log.TraceEntryExit(
                "ConstructAndResolveRegistrarNames - exit with '{0}'",
                registrars.ToString());

            return registrars.ToString();
        }

        /// <summary>
        /// Picks which of a controller's resolved addresses to report. It returns an empty string
        /// when nothing fits the mode: IPv6 addresses only in IPv6 mode, IPv4 addresses only
        /// otherwise.
        /// </summary>
        private static string DetermineCorrectIpAddress(
            IPHostEntry ipHostEntry,
            bool useIpv6Registration,
            string ipv6SubnetMask,
            uint primaryIPv4AsInt,
            uint primaryIPv4MaskAsInt)
        {
            //// During VDA registration we need to use right format and right ip address, 192.168.1.1 is IP address,
            //// [fd4f:7e9a:cc49:600] is IPv6/non-[lo-tag/site-local] address, try to guess it from local address list
            var candidateAddress = string.Empty;
            var cachedSiteLocal = string.Empty;
            var cachedTeredo = string.Empty;
            var cachedLinkLocal = string.Empty;

            foreach (var ipAddress in ipHostEntry.AddressList)
            {
                Log.TraceMsg("LOOP through IP Addresses; find IP {0} -- {1}; m_UseIpv6Registration = {2}, m_Ipv6SubnetMask = {3}",
                    ipAddress.ToString(), ipAddress.AddressFamily, useIpv6Registration, ipv6SubnetMask);
                bool isLoopback = IPAddress.IsLoopback(ipAddress);

                if (useIpv6Registration)
                {
                    ////#### IPv6 stuff
                    if (ipAddress.AddressFamily != AddressFamily.InterNetworkV6)
                    {
                        continue;
                    }

                    string address = ipAddress.ToString();
                    // With no subnet mask configured, the address is chosen by its type. With a
                    // mask, the first IPv6 address inside that subnet wins.
                    if (string.IsNullOrEmpty(ipv6SubnetMask))
                    {
                        ////*************** No subnet mask set, so work out real IPv6 address

                        if (ipAddress.IsIPv6LinkLocal == true)
                        {
                            cachedLinkLocal = address;
                            continue;
                        }

                        if (ipAddress.IsIPv6Multicast == true ||
                            ipAddress.IsIPv6SiteLocal == true ||
                            ipAddress.IsIPv6Teredo == true ||
                            isLoopback == true)
                        {
                            continue;
                        }

                        // Only the first address whose text starts with "f" is kept. It is used as
                        // a fallback and does not end the search.
                        if (string.Compare(address.Substring(0, 1), "f", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            if (!string.IsNullOrEmpty(cachedSiteLocal))
                            {
                                continue;
                            }

                            cachedSiteLocal = address;
                            continue;
                        }

                        byte[] addressBlocks = ipAddress.GetAddressBytes();

                        //// IPv6 address can only be in the range 0010bbbb = 32
                        if (!string.IsNullOrEmpty(cachedTeredo) || (addressBlocks[0] >> 5) != 1)
                        {
                            continue;
                        }

                        candidateAddress = address;

                        //// we are done
                        break;
                    }
                    else if (AgentSupportMethods.IsIpv6WithinSubnetMask(address, ipv6SubnetMask))
                    {
                        candidateAddress = address;
                        break;
                    }
                }
                else if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                {
                    // The candidate is assigned before the subnet test. If no IPv4 address matches
                    // the subnet, the last IPv4 address in the list is returned.
                    candidateAddress = ipAddress.ToString();
                    // A zero address or mask means GetPrimaryIPv4AndMask found nothing or failed.
                    // In that case the first IPv4 address DNS returned is taken.
                    if (primaryIPv4AsInt == 0 || primaryIPv4MaskAsInt == 0)
                    {
                        Log.TraceMsg("Returning the first network interface({0}) as the primary IPv4 IP/mask was not found.", candidateAddress);
                        break;
                    }

                    byte[] addressBlocks = ipAddress.GetAddressBytes();
                    uint byte1 = addressBlocks[0];
                    uint byte2 = addressBlocks[1];
                    uint byte3 = addressBlocks[2];
                    uint byte4 = addressBlocks[3];
                    uint aNetworkInterfaceIP = (byte1 << 24) + (byte2 << 16) + (byte3 << 8) + byte4;

                    //// matches the primary IP address.
                    if ((primaryIPv4AsInt ^ aNetworkInterfaceIP) <= ~primaryIPv4MaskAsInt)
                    {
                        Log.TraceMsg("Returning {0} as it matches the primary IPv4 address of current VDA.", candidateAddress);
                        break;
                    }
                }
            }

            // If no IPv6 address qualified, the fallback order is the cached "f"-prefixed address
            // first, then link-local. Otherwise the empty string is returned, and the caller turns
            // it into UnknownIpAddress.
            if (useIpv6Registration && string.IsNullOrEmpty(candidateAddress))
            {
                if (!string.IsNullOrEmpty(cachedSiteLocal))
                {
                    candidateAddress = cachedSiteLocal;
                }
                else if (!string.IsNullOrEmpty(cachedLinkLocal))
                {
                    candidateAddress = cachedLinkLocal;
                }
            }

            return candidateAddress;
        }

        /// <summary>
        /// Takes the first IPv4 unicast address of the first Ethernet interface that is up,
        /// together with its mask. Both outputs stay 0 when no such interface exists or enumeration
        /// throws, and 0 tells the caller to skip subnet matching.
        /// </summary>
        private static void GetPrimaryIPv4AndMask(out uint primaryIPv4AsInt, out uint primaryIPv4MaskAsInt)
        {
            primaryIPv4AsInt = 0;
            primaryIPv4MaskAsInt = 0;
            try
            {
                foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (networkInterface.OperationalStatus == OperationalStatus.Up &&
                        networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    {
                        foreach (UnicastIPAddressInformation address in networkInterface.GetIPProperties().UnicastAddresses)
                        {
                            if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                Log.TraceMsg(
                                    "The primary network interface is using IPAddress({0}) and subnet mask({1})",
                                    address.Address.ToString(),
                                    address.IPv4Mask.ToString());

                                byte[] aByte = address.Address.GetAddressBytes();
                                uint byte1 = aByte[0];
                                uint byte2 = aByte[1];
                                uint byte3 = aByte[2];
                                uint byte4 = aByte[3];
                                primaryIPv4AsInt = (byte1 << 24) + (byte2 << 16) + (byte3 << 8) + byte4;
                                aByte = address.IPv4Mask.GetAddressBytes();
                                byte1 = aByte[0];
                                byte2 = aByte[1];
                                byte3 = aByte[2];
                                byte4 = aByte[3];
                                primaryIPv4MaskAsInt = (byte1 << 24) + (byte2 << 16) + (byte3 << 8) + byte4;
                                // Only the first matching address counts. Other interfaces and
                                // addresses are never looked at.
                                return;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }
        #endregion Private Methods

        /// <summary>
        /// Clears both the registry queue and the auto-update queue, so the next call starts again
        /// from the first group of each.
        /// </summary>
        public void EmptyGroupsOfListOfDdcs()
        {
            this.m_GroupsOfListOfDDCs.Clear();
            this.m_AutoGroupOfDDCs.Clear();
        }

        /// <summary>
        /// To process a single set of hard coded list of DDCs
        /// </summary>
        /// <returns>Returns a list of controller.</returns>
        private ReadOnlyCollection<string> SingleSetOfListOfDdcs()
        {
            ReadOnlyCollection<string> controllers = null;

            try
            {
                //// Expecting data in the following formats
                //// DeliveryController1(FooPort1)(FooPort2) DeliveryController2(FooPort3)(FooPort4) DeliveryController3(BarPort1)(BarPort2)
                Log.TraceEntryExit("SiteDiscoveryManager.SingleSetOfListOfDdcs - entry");

                // The registry string is parsed only when the queue is empty. Each call takes one
                // group off the front, so repeated calls cycle through the groups and then parse
                // again.
                if (this.m_GroupsOfListOfDDCs.Count == 0)
                {
                    var listOfDDCs = this.m_InformationManager.HardCodedControllers;
                    if (!string.IsNullOrEmpty(listOfDDCs))
                    {
                        //// 1) Find every match with '(' or ')' => '(FooPort1)' '(FooPort2)' '(FooPort3)' '(FooPort4)' '(BarPort1)' '(BarPort2)'
                        Regex regex = new Regex(@"([^(^)]+)");

                        //// 2) Split the resulting search string by ')' => Input string = 'FooPort1' 'FooPort2' 'FooPort3' 'FooPort4' 'BarPort1' 'BarPort2'
                        var results = regex.Split(listOfDDCs);
                        foreach (var result in results)
                        {
                            //// 3) Add all groups of DDCs without any extra data to the list
                            //// 'FooPort1 FooPort2 FooPort3 FooPort4'
                            //// 'BarPort1 BarPort2'
                            //// 'Delivery/Controller1 Delivery/Controller2 Delivery/Controller3'
                            if (!string.IsNullOrEmpty(result.Trim()) && result.IndexOfAny(new[] { '(', ')' }) == -1)
                            {
                                this.m_GroupsOfListOfDDCs.Add(result);
                                Log.TraceMsg("SiteDiscoveryManager.SingleSetOfListOfDdcs - ListOfDDCs: {0}", result);
                            }
                        }
                    }
                }

                if (this.m_GroupsOfListOfDDCs.Count > 0)
                {
                    //// Get the first set of DDCs string
                    var listOfDDCs = this.m_GroupsOfListOfDDCs[0];

                    //// Remove the first set before returning it
                    this.m_GroupsOfListOfDDCs.Remove(listOfDDCs);

                    //// Build the first set of DDCs into a list and return it
                    controllers = new ReadOnlyCollection<string>(listOfDDCs.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList());
                }
            }
            catch (Exception ex)
            {
                Log.TraceErr("SiteDiscoveryManager.SingleSetOfListOfDdcs - Exception {0}", ex);
            }

            Log.TraceEntryExit("SiteDiscoveryManager.SingleSetOfListOfDdcs - exiting, Controllers:{0}", 
                controllers != null ? string.Join(",", controllers.Select(o => o)) : string.Empty);

            return controllers;
        }

        /// <summary>
        /// To process a single set of Auto updated list of DDCs
        /// </summary>
        /// <param name="groupsOfDDCs">Input list of DDCs</param>
        /// <returns>Returns a list of controller.</returns>
        private ReadOnlyCollection<string> SingleSetOfAutoUpdateListOfDDCs(IList<List<string>> groupsOfDDCs)
        {
            //// create copy as we will be removing group from list of DDCs after every enumeration while list of sids will remain unchanged
            if (m_AutoGroupOfDDCs == null || !m_AutoGroupOfDDCs.Any())
            {
                // This keeps a reference to the caller's list rather than a copy, so RemoveAt
                // below also shrinks that list. The queue is refilled only once it is exhausted,
                // so successive calls move through the groups in turn.
                m_AutoGroupOfDDCs = groupsOfDDCs;
            }

            // First() throws on an empty list. The exception reaches the catch in FindControllers,
            // which then returns only a partly filled SiteInformation.
            ReadOnlyCollection<string> controllers = new ReadOnlyCollection<string>(this.m_AutoGroupOfDDCs.First());

            //// Remove the first set before returning it
            this.m_AutoGroupOfDDCs.RemoveAt(0);

            return controllers;
        }

        /// <summary>
        /// To get list of controllers groups (hard coded) count
        /// </summary>
        public int NumberGroupsOfListOfDdcs
        {
            get
            {
                return this.m_GroupsOfListOfDDCs.Count;
            }
        }

        /// <summary>
        /// To get auto-update list of controllers groups count
        /// </summary>
        public int NumberOfGroupsOfAutoListOfDdcs
        {
            get
            {
                return this.m_AutoGroupOfDDCs.Count;
            }
        }

        /// <summary>
        /// To clear already processed group of controllers
        /// </summary>
        private void ResetGroupsOfListOfDDCs()
        {
            this.m_GroupsOfListOfDDCs.Clear();
        }

        /// <summary>
        /// Overridden <c>ServiceAuthorizationManager</c> CheckAccessCore method to validate operation context info.
        /// </summary>
        /// <param name="operationContext">Operation context</param>
        /// <returns>Returns true when context validation is successful</returns>
        protected override bool CheckAccessCore(OperationContext operationContext)
        {
            bool success = false;

            // With no authorization manager, every incoming call is denied.
            if (this.m_ServiceAuthorizationManager != null)
            {
                success = this.m_ServiceAuthorizationManager.CheckAccess(operationContext);
            }

            return success;
        }
    }
}
