/*
 * Lets the monitor service query the broker through one static client proxy and turn the results
 * into typed objects. Init creates that proxy once from an inter-service manager and subscribes to
 * configuration changes, which set the page size and the minimum gap between broker polls. The
 * GetBrokerObjects overloads turn an id list into a filter, then read the results in pages sorted
 * by Uid, and a shared last-poll timestamp spaces out successive calls. BrokerController fills its
 * properties from broker property dictionaries through a key-to-setter table, and the extension
 * methods convert whole result arrays. The cache holder types pair GUID sets and controllers with
 * timestamps, and a null GUID array means full access.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading;

using Obrotro.Fma.Sdk.InterServiceManager;
using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.InterService.BrokerApi;
using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Logic;

#endregion

namespace Obrotro.Monitor.InterService
{
    /// <summary>
    /// Decides whether the current WCF caller may use the inter-service endpoints.
    /// </summary>
    public static class AuthenticationTools
    {
        /// <summary>
        /// Built once and compared by value against each caller's SID; a well-known SID of this
        /// type needs no domain SID, so null is passed.
        /// </summary>
        private static readonly SecurityIdentifier NetworkServiceSid = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);
        private static readonly WcfSupport WcfHelper = new WcfSupport();

        public static bool IsCallerIsmAuthorizedNetworkService(IInterServiceManager ism)
        {
            var originalCallerSecurityIdentifier = WcfHelper.FindCallerSecurityIdentifier(OperationContext.Current);
            // The caller passes if its SID equals the Network Service SID, or if the inter-service
            // manager reports its SID string as trusted; only when both checks fail is false
            // returned.
            if ((originalCallerSecurityIdentifier != NetworkServiceSid) && (!ism.IsInterServiceTrusted(originalCallerSecurityIdentifier.Value)))
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// All fields are static, so the proxy, page size, poll gap and last-poll time are shared by
    /// every caller in the process.
    /// </summary>
    public static class BrokerClient
    {
        /// <summary>
        /// Maximum items requested per broker call; it is overwritten from configuration when Init
        /// runs.
        /// </summary>
        private static int _maxBrokerResultCount = 100;
        /// <summary>
        /// Minimum time between starts of GetBrokerObjects calls; it is overwritten from
        /// configuration when Init runs.
        /// </summary>
        private static TimeSpan _minSpanBetweenBrokerPolls = TimeSpan.FromSeconds(10);
        /// <summary>
        /// The default value means no poll has happened yet, so the first query never waits.
        /// </summary>
        private static DateTime _lastPoll = default(DateTime);
        /// <summary>
        /// Stays null until Init creates the client; every query method checks it and returns null
        /// instead of calling the broker.
        /// </summary>
        private static IBrokerAdminQuery _proxy;

        /// <summary>
        /// Passes the command straight to the proxy; returns null without calling anything when
        /// Init has not created the proxy.
        /// </summary>
        public static SynchronousMachineCommandResponse SynchronousMachineCommand(string machineName, string category, string commandName, byte[] commandData)
        {
            SynchronousMachineCommandResponse response = null;
            if (_proxy != null)
            {
                try
                {
                    response = _proxy.SynchronousMachineCommand(machineName, category, commandName, commandData);
                }
                catch (TimeoutException exp)
                {
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("TimeoutException caught when calling SynchronousMachineCommand. Message: {0}", exp.Message);
                    throw;
                }
                catch (EndpointNotFoundException exp)
                {
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("EndpointNotFoundException caught when calling SynchronousMachineCommand. Message: {0}", exp.Message);
                    throw;
                }
                catch (CommunicationException exp)
                {
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("CommunicationException caught when calling SynchronousMachineCommand. Message: {0}", exp.Message);
                    throw;
                }
            }

            return response;
        }

        /// <summary>
        /// Asks the broker which objects the given user SIDs can see, with the same null-proxy and
        /// log-and-rethrow behavior as SynchronousMachineCommand.
        /// </summary>
        public static VisibleObjects GetVisibleObjectIds(string[] userSids)
        {
            VisibleObjects visibleObjects = null;
            if (_proxy != null)
            {
                try
                {
                    visibleObjects = _proxy.GetVisibleObjectIds(userSids);
                }
                catch (TimeoutException exp)
                {
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("TimeoutException caught when calling GetVisibleObjectIds. Message: {0}", exp.Message);
                    throw;
                }
                catch (EndpointNotFoundException exp)
                {
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("EndpointNotFoundException caught when calling GetVisibleObjectIds. Message: {0}", exp.Message);
                    throw;
                }
                catch (CommunicationException exp)
                {
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("CommunicationException caught when calling GetVisibleObjectIds. Message: {0}", exp.Message);
                    throw;
                }
            }

            return visibleObjects;
        }

        /// <summary>
        /// Gets the list of bowser names for dedicated Desktops from Broker (list of all available bowser names)
        /// </summary>
        /// <returns>a list of all available bowser names </returns>
        public static Dictionary<string, object>[] GetBrokerDedicatedDesktops(string[] browserNameList)
        {
            StaticLogHelper<DataManagementLogSourceFactory>.TraceEntryExit("Entry: GetBrokerDedicatedDesktops() ");

            string[] desktopProperties = { "BrowserName" };
            // Reads Machine objects whose BrowserName matches one of the given names; a null or
            // empty list adds no filter and returns every machine.
            var desktops = GetBrokerObjects("Machine", browserNameList, "BrowserName", desktopProperties);

            StaticLogHelper<DataManagementLogSourceFactory>.TraceEntryExit("Exit: GetBrokerDedicatedDesktops() ");

            return desktops;
        }

        /// <summary>
        /// Gets the list of bowser names for pooled Desktops from Broker(list of all available bowser names)
        /// </summary>
        /// <returns>a list of all available bowser names </returns>
        public static Dictionary<string, object>[] GetBrokerPooledDesktops(string[] browserNameList)
        {
            StaticLogHelper<DataManagementLogSourceFactory>.TraceEntryExit("Entry: GetBrokerPooledDesktops() ");

            string[] desktopProperties = { "BrowserName" };
            // Same query as the dedicated variant but against EntitlementPolicyRule objects.
            var desktops = GetBrokerObjects("EntitlementPolicyRule", browserNameList, "BrowserName", desktopProperties);

            StaticLogHelper<DataManagementLogSourceFactory>.TraceEntryExit("Exit: GetBrokerPooledDesktops() ");


            return desktops;
        }

        /// <summary>
        /// Check if broker connection available
        /// </summary>
        /// <returns>true or false</returns>
        public static bool CheckBrokerConnection()
        {
            // Starts as false when there is no proxy; GetBrokerObjects then only logs and returns
            // null, so no exception is raised and false is returned.
            bool isConnected = _proxy != null;

            try
            {
                string[] properties = {"Name"};
                // The result is ignored and only an exception matters; because objectIds is null,
                // no filter is built and the id column is unused. This call also respects the poll
                // gap, so it can block for up to the configured interval.
                GetBrokerObjects("HypervisorConnection", null, "HypHypervisorConnectionUid", properties);
            }
            catch (Exception ex)
            {
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("Error Checking Broker Connection. Details: {0}", ex.ToString());
                isConnected = false;
            }

            return isConnected;
        }

        /// <summary>
        /// Builds a filter that ORs one equality test per id. For example, ids {"a","b"} with
        /// idColumn "BrowserName" give "{BrowserName -eq 'a' -or BrowserName -eq 'b'}", and the ids
        /// are inserted exactly as passed.
        /// </summary>
        public static Dictionary<string, object>[] GetBrokerObjects(string brokerObjectName, string[] objectIds, string idColumn, string[] properties, bool skipWaitForPoll = false, string[] userSid = null)
        {
            Dictionary<string, object> arguments = null;

            if (objectIds != null && objectIds.Any())
            {
                IEnumerable<string> options = objectIds.Select(s => string.Format(CultureInfo.InvariantCulture, @"{0} -eq '{1}'", idColumn, s));
                string optionsJoin = string.Join(@" -or ", options);

                arguments = new Dictionary<string, object> { { @"Filter", string.Format(CultureInfo.InvariantCulture, @"{{{0}}}", optionsJoin) } };
            }
            else
            {
                // With no ids, the argument dictionary is empty, so the broker returns every
                // object of that type.
                arguments = new Dictionary<string, object>();
            }

            return GetBrokerObjects(brokerObjectName, arguments, properties, skipWaitForPoll, userSid);
        }

        public static Dictionary<string, object>[] GetBrokerObjects(string brokerObjectName, Dictionary<string, object> arguments, string[] properties, bool skipWaitForPoll = false, string[] userSid = null)
        {
            int totalNumberOfResults;
            // Same as the full overload, but the total record count reported by the broker is
            // discarded.
            return GetBrokerObjects(brokerObjectName, arguments, properties, out totalNumberOfResults, skipWaitForPoll, userSid);
        }

        /// <summary>
        /// Reads every matching broker object by paging. It returns null when nothing is found or
        /// there is no proxy, otherwise all pages concatenated. The caller's arguments dictionary
        /// must not be null, and its SortBy and Filter entries are changed in place.
        /// </summary>
        public static Dictionary<string, object>[] GetBrokerObjects(string brokerObjectName, Dictionary<string, object> arguments, string[] properties, out int totalAvailableResultCount, bool skipWaitForPoll = false, string[] userSid = null)
        {
            BrokerObjects brokerObjects = null;
            bool calculateTotalRecordCount = true;

            totalAvailableResultCount = 0;

            var listOfResult = new List<Dictionary<string, object>>();

            // Throttles polls. With a 10 second gap and a previous poll 4 seconds ago, the
            // remaining span is +6 s and the thread sleeps 6 seconds; once the gap has passed, the
            // span is negative and there is no wait. skipWaitForPoll bypasses only the sleep.
            if (_lastPoll != default(DateTime) && !skipWaitForPoll)
            {
                var spanSinceLastPoll = _lastPoll + _minSpanBetweenBrokerPolls - DateTime.UtcNow;

                if (spanSinceLastPoll.TotalSeconds > 0)
                {
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Broker polled recently. Not polling for the next {0} sec.", spanSinceLastPoll.TotalSeconds);
                    Thread.Sleep((int)spanSinceLastPoll.TotalMilliseconds);
                }
            }

            // Set before the query runs, even when the proxy is null or the wait was skipped, so
            // the next call measures its gap from this start time.
            _lastPoll = DateTime.UtcNow;

            if (_proxy != null)
            {
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceEntryExit("{0} lookup: GetBrokerObjects called.", brokerObjectName);

                // Log-trace start
                StringBuilder logArgument = new StringBuilder();
                // Writes an equivalent command line to the trace, showing the arguments as the
                // caller passed them together with the page size and the first-page record-count
                // flag.
                logArgument.Append("PowerShell equivalent: ");
                logArgument.AppendFormat(CultureInfo.InvariantCulture, @"Get-Broker{0} ", brokerObjectName);
                foreach (var key in arguments.Keys)
                {
                    logArgument.AppendFormat(CultureInfo.InvariantCulture, @"-{0} {1} ", key, arguments[key]);
                }
                logArgument.AppendFormat(CultureInfo.InvariantCulture, @"-MaxRecordCount {0} ", _maxBrokerResultCount);
                logArgument.AppendFormat(CultureInfo.InvariantCulture, @"-ReturnTotalRecordCount {0}", calculateTotalRecordCount);
                logArgument.Replace("{", "{{");
                logArgument.Replace("}", "}}");
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("{0}", logArgument.ToString());
                // Log-trace end

                string method = @"Get" + brokerObjectName;

                // The broker limits the items returned per call, so query sorted by the unique id
                // and loop until no more items are returned.
                var listOfProperties = properties.ToList();
                // Uid is always requested because paging depends on it; if the caller already
                // listed Uid, it appears twice.
                listOfProperties.Add("Uid");
                properties = listOfProperties.ToArray();
                // Uid must be the primary sort key so that the last item of each page carries the
                // highest Uid read so far. A caller sort of "Name" becomes "Uid,Name".
                if (arguments.ContainsKey("SortBy"))
                {
                    arguments["SortBy"] = "Uid," + arguments["SortBy"];
                }
                else
                {
                    arguments["SortBy"] = "Uid";
                }

                StringBuilder origFilter = new StringBuilder();
                // Strips every brace from the caller's filter and prepares it to be ANDed with the
                // Uid condition, so "{BrowserName -eq 'a'}" becomes "BrowserName -eq 'a' -and ".
                if (arguments.ContainsKey("Filter"))
                {
                    origFilter.Append(arguments["Filter"] + " -and ");
                    origFilter.Replace("{", "");
                    origFilter.Replace("}", "");
                }

                try
                {
                    int thisNumberOfResults;
                    // Starting at -1 makes the first page include Uid 0 and up.
                    Int64 lastUid = -1;
                    string uidFilter = @"Uid -gt {0}";


                    // restrict the number of items received in every function call, based on the max limit for every call to Broker

                    do
                    {
                        // Each page asks only for Uids above the last one seen, for example
                        // "BrowserName -eq 'a' -and Uid -gt 57"; the start index stays 0 because
                        // the filter, not an offset, moves the window.
                        string updatedFilter = String.Format(CultureInfo.InvariantCulture, uidFilter, lastUid);
                        arguments["Filter"] = origFilter.ToString() + updatedFilter;
                        brokerObjects = _proxy.GetVisibleObjects(method, arguments, properties, 0
                            , _maxBrokerResultCount, calculateTotalRecordCount, userSid);
                        // The total record count is requested only on the first page; later pages
                        // pass false and keep the first value.
                        if (calculateTotalRecordCount)
                        {
                            totalAvailableResultCount = brokerObjects != null
                                ? brokerObjects.TotalAvailableResultCount
                                : 0;
                            calculateTotalRecordCount = false;
                        }


                        thisNumberOfResults = 0;

                        if ((brokerObjects != null) && (brokerObjects.Objects != null))
                        {
                            thisNumberOfResults = brokerObjects.Objects.Count();

                            // If this broker query returned some items, add it to total result
                            if (thisNumberOfResults > 0)
                            {
                                listOfResult.AddRange(brokerObjects.Objects);
                                object uid;

                                // get the last uid, for next loop query, to get more items for this method
                                if (brokerObjects.Objects.Last().TryGetValue(@"Uid", out uid))
                                {
                                    // The Uid may arrive boxed as int or as long, and each must be
                                    // unboxed to its own type before it is widened; any other type
                                    // throws InvalidCastException.
                                    lastUid = uid is int ? (int)uid : (Int64)uid;
                                }
                                else
                                {
                                    // no Uid returned, so break the loop to avoid infinite loop
                                    TypeResolver<IMonitorEvents>.Instance.RaiseMonitorPollingFailure();
                                    break;
                                }
                                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("BROKER POLL :: Read {0}/{1} ({2})", listOfResult.Count
                                    , totalAvailableResultCount, method);
                            }
                        }
                    } while (thisNumberOfResults != 0);
                }
                catch (TimeoutException exp)
                {
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("TimeoutException caught: {0}", exp.Message);
                    throw;
                }
                catch (EndpointNotFoundException exp)
                {
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("EndpointNotFoundException caught: {0}", exp.Message);
                    throw;
                }
                catch (CommunicationException exp)
                {
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("CommunicationException caught: {0}", exp.Message);
                    throw;
                }

                StaticLogHelper<InfrastructureLogSourceFactory>.TraceEntryExit("{0} lookup: GetBrokerObjects returning.", brokerObjectName);
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("{0} lookup: Total available result count: {1}", brokerObjectName, totalAvailableResultCount);
            }
            else
            {
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("The IBrokerQueryAdminProxy has not been initilized.");
            }

            // An empty result becomes null, not an empty array, so callers must handle null (the
            // BrokerController conversion does).
            return listOfResult.Count > 0 ? listOfResult.ToArray() : null;
        }

        /// <summary>
        /// Creates the proxy only on the first successful call; once the proxy exists, later calls
        /// skip creation and return true.
        /// </summary>
        public static bool Init(IInterServiceManager ism)
        {
            bool successfulInit = true;

            if (_proxy == null)
            {
                if (ism != null)
                {
                    try
                    {
                        StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Creating BrokerAdminQueryClient");

                        _proxy = new BrokerAdminQueryClient(ism);

                        StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("BrokerAdminQueryClient successfully created");
                    }
                    catch (Exception exp)
                    {
                        string traceMessage = string.Format(CultureInfo.InvariantCulture, "Unable to create BrokerAdminQueryClient. Error: {0}.", exp.Message);

                        // Let's dump details related to InnerExceptions because it might be a Crypto exception.
                        if (exp.InnerException != null)
                        {
                            // GetBaseException gives the innermost exception, whose message is
                            // appended to the outer one.
                            traceMessage += string.Format(CultureInfo.InvariantCulture, " Inner Error: {0}.", exp.GetBaseException().Message);
                        }

                        StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("{0}", traceMessage);
                        successfulInit = false;
                    }
                }
                else
                {
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("InterServiceManager instance cannot be null when initializing the broker proxy ");
                    successfulInit = false;
                }


            }

            // Runs even when proxy creation failed. It registers UpdateConfiguration for future
            // changes and applies the configuration returned by the registration at once, and a
            // new listener is registered on every Init call.
            UpdateConfiguration(MonitorSystemConfiguration.GetInstance().RegisterListener(UpdateConfiguration));

            return successfulInit;
        }

        /// <summary>
        /// Stores extra message headers on the client for its later calls; does nothing before Init
        /// has created the proxy.
        /// </summary>
        public static void UpdateHeadersForTransmission(IEnumerable<MessageHeader> headers)
        {
            if (_proxy != null)
            {
                (_proxy as BrokerAdminQueryClient).ExtraHeadersToSend = headers;
            }
        }

        /// <summary>
        /// Takes effect on the next GetBrokerObjects call: the page size is used for every page,
        /// and the poll gap for the next wait check.
        /// </summary>
        private static void UpdateConfiguration(IMonitorSystemConfiguration newConfig)
        {
            _maxBrokerResultCount = newConfig.MaxItemsPerBrokerPoll;
            _minSpanBetweenBrokerPolls = TimeSpan.FromSeconds(newConfig.MinSecsBetweenBrokerPolls);

            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Max items per Broker poll set to {0}. Secs between polls set to {1}", _maxBrokerResultCount, _minSpanBetweenBrokerPolls.TotalSeconds);
        }
    }

    /// <summary>
    /// Create a cachedBrokerObjects class to store cache
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal class CachedBrokerObjects
    {
        #region Fields

        /// <summary>
        /// Visible desktop group ids; a null array inside means full access.
        /// </summary>
        private FmaServiceObjects _desktopGroups;
        private FmaServiceObjects _catalogs;
        private List<BrokerController> _controllers;
        /// <summary>
        /// Not set by either constructor, so it starts false until assigned.
        /// </summary>
        private bool _isScopeAll;

        #endregion

        #region Class Constructors / Destructors

        /// <summary>
        /// Create a CachedBrokerObjects instance
        /// </summary>
        /// <param name="desktopGroups"></param>
        /// <param name="catalogs"></param>
        /// <param name="controllers"></param>
        internal CachedBrokerObjects(FmaServiceObjects desktopGroups,
            FmaServiceObjects catalogs, List<BrokerController> controllers)
        {
            DesktopGroups = desktopGroups;
            Catalogs = catalogs;
            Controllers = controllers;
        }

        /// <summary>
        /// Uses empty GUID arrays, not null, so both sets start with no visible items rather than
        /// full access.
        /// </summary>
        internal CachedBrokerObjects()
            : this(new FmaServiceObjects(new Guid[] { }), new FmaServiceObjects(new Guid[] { }), new List<BrokerController>())
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// DekstopGroups cache
        /// </summary>
        public FmaServiceObjects DesktopGroups
        {
            get
            {
                return _desktopGroups;
            }
            set
            {
                _desktopGroups = value;
            }
        }

        /// <summary>
        /// Catalogs cache
        /// </summary>
        public FmaServiceObjects Catalogs
        {
            get
            {
                return _catalogs;
            }
            set
            {
                _catalogs = value;
            }
        }

        /// <summary>
        /// Controllers cache
        /// </summary>
        public List<BrokerController> Controllers
        {
            get
            {
                return _controllers;
            }
            set
            {
                _controllers = value;
            }
        }

        /// <summary>
        /// IsScopeAll cache
        /// </summary>
        public bool IsScopeAll
        {
            get
            {
                return _isScopeAll;
            }
            set
            {
                _isScopeAll = value;
            }
        }
        #endregion
    }

    /// <summary>
    /// A POCO class corresponding to a Broker controller
    /// </summary>
    [SuppressMessage("Microsoft.StyleCop.CSharp.ReadabilityRules", "SA1402:FileMayOnlyContainASingleClass", Justification = "Using extensions within the same file."), ExcludeFromCodeCoverage]
    public class BrokerController
    {
        /// <summary>
        /// map of rules for translation from Broker data model to FMA model
        /// </summary>
        private static readonly Dictionary<string, Action<BrokerController, object>> PROPERTY_ACTIONS =
            new Dictionary<string, Action<BrokerController, object>>
            {
                { "UUID", (controller, val) =>
                    {
                        Guid uuid;
                        // A value that does not parse as a GUID leaves Uuid at Guid.Empty.
                        if (Guid.TryParse(val.ToString(), out uuid))
                        {
                            controller.Uuid = uuid;
                        }
                    }
                },

                { "ControllerVersion", (controller, val) => { controller.ControllerVersion = val.ToString(); } },
                { "DNSName", (controller, val) => { controller.DnsName = val.ToString(); } },
                { "DesktopsRegistered", (controller, val) => { controller.DesktopsRegistered = val.ToString(); } },
                { "LastActivityTime", (controller, val) => { controller.LastActivityTime = val.ToString(); } },
                { "LastLicensingServerEvent", (controller, val) => { controller.LastLicensingServerEvent = val.ToString(); } },
                { "LastLicensingServerEventDetails", (controller, val) => { controller.LastLicensingServerEventDetails = val.ToString(); } },
                { "LastLicensingServerEventTime", (controller, val) => { controller.LastLicensingServerEventTime = val.ToString(); } },
                { "LastStartTime", (controller, val) => { controller.LastStartTime = val.ToString(); } },
                { "MachineName", (controller, val) => { controller.MachineName = val.ToString(); } },
                { "OSType", (controller, val) => { controller.OSType = val.ToString(); } },
                { "OSVersion", (controller, val) => { controller.OSVersion = val.ToString(); } },
                { "SID", (controller, val) => { controller.SID = val.ToString(); } },
                { "State", (controller, val) => { controller.State = val.ToString(); } }
            };

        /// <summary>
        /// Initializes a new instance of the <see cref="BrokerController"/> class.
        /// using dictionary
        /// </summary>
        /// <param name="sourceFields">
        /// Dictionary of fields with which this object should be constructed.
        /// </param>
        public BrokerController(Dictionary<string, object> sourceFields)
        {
            // Applies the setter for each known key. Null values and keys not in the table (such
            // as the Uid added by paging) are skipped, and the matching properties stay null.
            foreach (KeyValuePair<string, object> pair in sourceFields)
            {
                Action<BrokerController, object> action;
                if (pair.Value != null && PROPERTY_ACTIONS.TryGetValue(pair.Key, out action))
                {
                    action.Invoke(this, pair.Value);
                }
            }
        }

        /// <summary>
        /// Gets or sets controller version.
        /// </summary>
        public string ControllerVersion { get; set; }

        /// <summary>
        /// Gets or sets desktops count.
        /// </summary>
        public string DesktopsRegistered { get; set; }

        /// <summary>
        /// Gets or sets DNS name.
        /// </summary>
        public string DnsName { get; set; }

        /// <summary>
        /// Gets or sets last activity time.
        /// </summary>
        public string LastActivityTime { get; set; }

        /// <summary>
        /// Gets or sets last licensing server event.
        /// </summary>
        public string LastLicensingServerEvent { get; set; }

        /// <summary>
        /// Gets or sets last Licensing server event details.
        /// </summary>
        public string LastLicensingServerEventDetails { get; set; }

        /// <summary>
        /// Gets or sets last licensing server event time.
        /// </summary>
        public string LastLicensingServerEventTime { get; set; }

        /// <summary>
        /// Gets or sets last start time.
        /// </summary>
        public string LastStartTime { get; set; }

        /// <summary>
        /// Gets or sets machine name.
        /// </summary>
        public string MachineName { get; set; }

        /// <summary>
        /// Gets or sets OS type.
        /// </summary>
        public string OSType { get; set; }

        /// <summary>
        /// Gets or sets OS version.
        /// </summary>
        public string OSVersion { get; set; }

        /// <summary>
        /// Gets or sets security identifier. (SID)
        /// </summary>
        public string SID { get; set; }

        /// <summary>
        /// Gets or sets state.
        /// </summary>
        public string State { get; set; }

        /// <summary>
        /// Gets or sets Broker object identifier.
        /// </summary>
        public Guid Uuid { get; set; }

        /// <summary>
        /// Loads BrokerControllers and converts them into BrokerController objects
        /// </summary>
        /// <param name="virtualSiteBrokerClient">an object of VirtualSiteBrokerClient</param>
        public static List<BrokerController> GetControllers(VirtualSiteBrokerClient virtualSiteBrokerClient)
        {
            Dictionary<string, object>[] controllerProperties;
            // Uses the virtual-site client when the virtual site manager is initialized, otherwise
            // the static BrokerClient. Both calls ask for every controller, because the empty id
            // array adds no filter, request exactly the table's keys as properties, and skip the
            // poll wait.
            if (VirtualSiteManager.Initialized)
            {
                controllerProperties =
                   virtualSiteBrokerClient.GetBrokerObjects(
                                                                "Controller",
                                                                new string[0],
                                                                "UUID",
                                                                PROPERTY_ACTIONS.Keys.Select(x => x).ToArray(),
                                                                true);
            }
            else
            {
                controllerProperties =
                   BrokerClient.GetBrokerObjects(
                                                                "Controller",
                                                                new string[0],
                                                                "UUID",
                                                                PROPERTY_ACTIONS.Keys.Select(x => x).ToArray(),
                                                                true);
            }

            // A null query result becomes an empty list.
            return controllerProperties.ToBrokerController();
        }
    }

    /// <summary>
    /// Extensions to the BrokerController class, to provide easy to use convertion functions
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal static class BrokerControllerExtensions
    {
        /// <summary>
        /// Converts a Dictionary of Controller properties to a BrokerController object.
        /// Singular object.
        /// </summary>
        /// <returns>
        /// The <see cref="BrokerController"/>.
        /// </returns>
        /// <param name="controllerProperties">
        /// The controller Properties.
        /// </param>
        public static BrokerController ToBrokerController(
            this Dictionary<string, object> controllerProperties)
        {
            // A null dictionary gives null, not an empty controller.
            return controllerProperties != null ? new BrokerController(controllerProperties) : null;
        }

        /// <summary>
        /// Converts a collection of controller properties into a collection of BrokerController objects
        /// </summary>
        /// <param name="controllerPropertiesCollection">
        /// A collection of collections of controller properties
        /// </param>
        /// <returns>
        /// The <see cref="List{BrokerController}"/>.
        /// </returns>
        public static List<BrokerController> ToBrokerController(
            this Dictionary<string, object>[] controllerPropertiesCollection)
        {
            // A null array gives an empty list, while a null element inside the array adds a null
            // entry.
            var returnCollection = new List<BrokerController>();

            if (controllerPropertiesCollection != null)
            {
                foreach (var controllerProperties in controllerPropertiesCollection)
                {
                    returnCollection.Add(controllerProperties.ToBrokerController());
                }
            }

            return returnCollection;
        }
    }

    /// <summary>
    /// Pairs a timestamp with either a set of objects or a list of controllers; the member not
    /// given to the constructor stays null.
    /// </summary>
    public class CachedItem
    {
        private DateTime _time;
        private FmaServiceObjects _brokerObjects;
        private List<BrokerController> _controllers;

        public CachedItem(DateTime t, FmaServiceObjects fmaObjects)
        {
            _time = t;
            _brokerObjects = fmaObjects;
        }

        public CachedItem(DateTime t, List<BrokerController> controllers)
        {
            _time = t;
            _controllers = controllers;
        }

        public DateTime Time { get { return _time; } }
        public FmaServiceObjects Objects { get { return _brokerObjects; } }
        public List<BrokerController> Controllers { get { return _controllers; } }
    }

    /// <summary>
    /// Holds a set of visible object ids, where a null array stands for access to everything.
    /// </summary>
    public class FmaServiceObjects
    {
        private Guid[] _items;

        public FmaServiceObjects(Guid[] items)
        {
            _items = items;
        }

        public bool FullAccess { get { return _items == null; } }
        /// <summary>
        /// Read Items only when FullAccess is false, because AsQueryable throws
        /// ArgumentNullException on a null array.
        /// </summary>
        public IQueryable<Guid> Items { get { return _items.AsQueryable<Guid>(); } }
    }
}
