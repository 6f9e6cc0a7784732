/*
 * Wraps a broker admin query proxy for one virtual site and turns paged broker queries into flat
 * arrays of property dictionaries. Init creates the proxy through the inter-service manager and
 * subscribes UpdateConfiguration, which sets the page size and the minimum gap between polls. The
 * GetBrokerObjects overloads narrow down to one method that throttles calls through the shared
 * _lastPoll time, then pages through GetVisibleObjects using Uid as a cursor until an empty page
 * comes back. Until a proxy exists, calls log or skip and return null or false instead of
 * throwing; communication failures are logged and rethrown.
 */
using Obrotro.Fma.Sdk.InterServiceManager;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.InterService.BrokerApi;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Logic;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading;

namespace Obrotro.Monitor.InterService
{
    public class VirtualSiteBrokerClient
    {
        private readonly MonitorVirtualSiteContextBase virtualSiteContext;
        /// <summary>
        /// Stays null until Init succeeds, and Init never replaces it once set. Every public method
        /// checks it before calling the broker.
        /// </summary>
        private IBrokerAdminQuery _proxy;
        /// <summary>
        /// Holds the UTC start time of the last throttled query. The default value means no poll
        /// has happened yet, so the first query never waits.
        /// </summary>
        private DateTime _lastPoll;

        public VirtualSiteBrokerClient(MonitorVirtualSiteContextBase virtualSiteContext)
        {
            this.virtualSiteContext = virtualSiteContext;
        }

        /// <summary>
        /// These defaults hold only until Init applies the monitor configuration.
        /// _maxBrokerResultCount is sent as maximumResultCount on each paged request.
        /// </summary>
        private int _maxBrokerResultCount = 100;
        private TimeSpan _minSpanBetweenBrokerPolls = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Forwards the call unchanged and returns null when there is no proxy. Timeout,
        /// endpoint-not-found and other communication exceptions are logged and rethrown; any other
        /// exception propagates without logging.
        /// </summary>
        public SynchronousMachineCommandResponse SynchronousMachineCommand(string machineName, string category, string commandName, byte[] commandData)
        {
            SynchronousMachineCommandResponse output = null;
            if (_proxy != null)
            {
                try
                {
                    output = _proxy.SynchronousMachineCommand(machineName, category, commandName, commandData);
                }
                catch (TimeoutException timeoutEx)
                {
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("TimeoutException caught when calling SynchronousMachineCommand. Message: {0}", timeoutEx.Message);
                    throw;
                }
                catch (EndpointNotFoundException endpointEx)
                {
                    // EndpointNotFoundException derives from CommunicationException, so it has to
                    // be caught before the more general handler below.
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("EndpointNotFoundException caught when calling SynchronousMachineCommand. Message: {0}", endpointEx.Message);
                    throw;
                }
                catch (CommunicationException commEx)
                {
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("CommunicationException caught when calling SynchronousMachineCommand. Message: {0}", commEx.Message);
                    throw;
                }
            }

            return output;
        }

        /// <summary>
        /// Follows the same pattern as SynchronousMachineCommand: null without a proxy, otherwise
        /// the exception is logged and rethrown.
        /// </summary>
        public VisibleObjects GetVisibleObjectIds(string[] userSids)
        {
            VisibleObjects output = null;
            if (_proxy != null)
            {
                try
                {
                    output = _proxy.GetVisibleObjectIds(userSids);
                }
                catch (TimeoutException timeoutEx)
                {
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("TimeoutException caught when calling GetVisibleObjectIds. Message: {0}", timeoutEx.Message);
                    throw;
                }
                catch (EndpointNotFoundException endpointEx)
                {
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("EndpointNotFoundException caught when calling GetVisibleObjectIds. Message: {0}", endpointEx.Message);
                    throw;
                }
                catch (CommunicationException commEx)
                {
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("CommunicationException caught when calling GetVisibleObjectIds. Message: {0}", commEx.Message);
                    throw;
                }
            }

            return output;
        }

        /// <summary>
        /// Checks, if we're able to connect Broker by any means.
        /// </summary>
        public bool CheckBrokerConnection()
        {
            // Starts as false when no proxy exists. In that case the test query below neither
            // throws nor changes the result. With a proxy, any exception from the query turns the
            // result false, while an empty (null) result still counts as connected.
            var output = _proxy != null;

            try
            {
                var properties = new[] { "Name" };
                // The test query has no ids, so it asks for every hypervisor connection, but only
                // Name plus Uid. It goes through the poll throttle, so it can sleep and it resets
                // _lastPoll.
                GetBrokerObjects("HypervisorConnection", null, "HypHypervisorConnectionUid", properties);
            }
            catch (Exception e)
            {
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("Error Checking Broker Connection. Details: {0}", e.ToString());
                output = false;
            }

            return output;
        }

        /// <summary>
        /// Gets broker objects by idColumn and array of object IDs. If objectIds array is null/empty it will return all objects of the specified type from the broker
        /// </summary>
        /// <param name="brokerObjectName">Name of the broker object the operation will be called on.</param>
        /// <param name="objectIds">Array of objectIds to filter on</param>
        /// <param name="idColumn">The name of the column to filter on e.g. DesktopGroupUid, MachineUid, ApplicationUid, CatalogUid</param>
        /// <param name="properties">An array containing broker properties names</param>
        /// <param name="skipWaitForPoll">If true, poll will be immediate, otherwise should wait for time specified</param>
        /// <param name="userSid">The SID of the user to assume during the broker query.</param>
        /// <returns>A dictionary containing broker objects</returns>
        public Dictionary<string, object>[] GetBrokerObjects(string brokerObjectName, string[] objectIds, string idColumn, string[] properties,
            bool skipWaitForPoll = false, string[] userSid = null)
        {
            Dictionary<string, object> args = null;
            if (objectIds != null && objectIds.Any())
            {
                // Each id is quoted as given and the clauses are OR-ed inside braces. For example,
                // idColumn "MachineUid" with ids "5" and "7" gives "{MachineUid -eq '5' -or
                // MachineUid -eq '7'}".
                var filters = objectIds.Select(s => string.Format(CultureInfo.InvariantCulture, "{0} -eq '{1}'", idColumn, s));
                var filter = string.Join(" -or ", filters);
                args = new Dictionary<string, object> { { "Filter", string.Format(CultureInfo.InvariantCulture, "{{{0}}}", filter) } };
            }
            else
            {
                // The paging overload reads and writes this dictionary once a proxy exists, so an
                // empty one is passed rather than null.
                args = new Dictionary<string, object>();
            }

            return GetBrokerObjects(brokerObjectName, args, properties, skipWaitForPoll, userSid);
        }

        public Dictionary<string, object>[] GetBrokerObjects(string brokerObjectName, Dictionary<string, object> arguments,
            string[] properties, bool skipWaitForPoll = false, string[] userSid = null)
        {
            // The total count is computed but dropped here.
            int ignored;
            return GetBrokerObjects(brokerObjectName, arguments, properties, out ignored, skipWaitForPoll, userSid);
        }

        /// <summary>
        /// Gets an array of object to describe entities in the broker, i.e. Machines, Brokering Users, Applications etc.
        /// </summary>
        /// <param name="brokerObjectName">Broker object name, i.e. Machines, RebootScheduleReports, RebootSchedules etc.</param>
        /// <param name="arguments">Optional arguments.</param>
        /// <param name="properties">Specifies what properties to return for each object in the output array. Important to keep the limited to reduce network overhead.</param>
        /// <param name="totalAvailableResultCount">The count of all available entries for the specified query without taking into account the maximum number of entities we can retrieve in a single cycle. It is used for batching.</param>
        /// <param name="skipWaitForPoll">If true, poll will be immediate, otherwise should wait for time specified</param>
        /// <param name="userSid">The SID of the user to assume during the broker query.</param>
        /// <returns>An array of objects with the specified properties representing the result of executing 'Get-Broker[BrokerObjectName]'</returns>
        public Dictionary<string, object>[] GetBrokerObjects(string brokerObjectName, Dictionary<string, object> arguments,
            string[] properties, out int totalAvailableResultCount, bool skipWaitForPoll = false, string[] userSid = null)
        {
            BrokerObjects results = null;
            bool needsTotalAvailableResultCount = true;
            totalAvailableResultCount = 0;
            var objects = new List<Dictionary<string, object>>();

            // Throttling is skipped on the first poll and when the caller asks for it. Example:
            // with a 10 s span and a last poll 4 s ago, pollTimeDiff is 6 s and the thread blocks
            // for 6000 ms.
            if (_lastPoll != default(DateTime) && !skipWaitForPoll)
            {
                var pollTimeDiff = (_lastPoll + _minSpanBetweenBrokerPolls) - DateTime.UtcNow;
                if ((pollTimeDiff.TotalSeconds > 0))
                {
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Broker polled recently. Not polling for the next {0} sec.", pollTimeDiff.TotalSeconds);
                    Thread.Sleep((int)pollTimeDiff.TotalMilliseconds);
                }
            }
            // This is stamped before the proxy check, so a call made without a proxy still
            // restarts the throttle window.
            _lastPoll = DateTime.UtcNow;

            if (_proxy != null)
            {
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceEntryExit("{0} lookup: GetBrokerObjects called.", brokerObjectName);

                var brokerCommand = new StringBuilder();
                brokerCommand.Append("PowerShell equivalent: ");
                brokerCommand.AppendFormat(CultureInfo.InvariantCulture, "Get-Broker{0} ", brokerObjectName);
                foreach (var key in arguments.Keys)
                {
                    brokerCommand.AppendFormat(CultureInfo.InvariantCulture, "-{0} {1} ", key, arguments[key]);
                }
                brokerCommand.AppendFormat(CultureInfo.InvariantCulture, "-MaxRecordCount {0} ", _maxBrokerResultCount);
                brokerCommand.AppendFormat(CultureInfo.InvariantCulture, "-ReturnTotalRecordCount {0}", needsTotalAvailableResultCount);
                brokerCommand.Replace("{", "{{");
                brokerCommand.Replace("}", "}}");
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("{0}", brokerCommand.ToString());

                var operationName = "Get" + brokerObjectName;

                // Uid is always requested, even if the caller already listed it, because the last
                // object of each page supplies the Uid cursor for the next request.
                List<string> furtherProps = new List<string>(properties);
                furtherProps.Add("Uid");
                properties = furtherProps.ToArray();

                // Sorting by Uid first lets the "Uid -gt" cursor walk the results in increasing
                // order. A caller's sort key becomes secondary, so "Name" becomes "Uid,Name". The
                // caller's dictionary is changed in place here and again for Filter below.
                if (arguments.ContainsKey("SortBy"))
                {
                    arguments["SortBy"] = "Uid," + arguments["SortBy"];
                }
                else
                {
                    arguments["SortBy"] = "Uid";
                }

                StringBuilder builder = new StringBuilder();
                // Keeps any caller filter as a prefix with every brace removed. For example,
                // "{MachineUid -eq '5'}" becomes "MachineUid -eq '5' -and ", and the Uid clause is
                // appended to it on each page.
                if (arguments.ContainsKey("Filter"))
                {
                    builder.Append(arguments["Filter"] + " -and ");
                    builder.Replace("{", "");
                    builder.Replace("}", "");
                }

                try
                {
                    int count;
                    // Starting the cursor at -1 makes the first page filter "Uid -gt -1".
                    long lastUid = -1;
                    string uidGtLastUid = "Uid -gt {0}";
                    do
                    {
                        // Paging uses the cursor, not skip, which is always 0. If a page ends at
                        // Uid 250, the next filter is the prefix plus "Uid -gt 250".
                        string nextFilter = string.Format(CultureInfo.InvariantCulture, uidGtLastUid, lastUid);
                        arguments["Filter"] = builder.ToString() + nextFilter;
                        results = _proxy.GetVisibleObjects(operationName, arguments, properties, 0, _maxBrokerResultCount, needsTotalAvailableResultCount, userSid);
                        // The total is requested only on the first page; a null first result
                        // records 0.
                        if (needsTotalAvailableResultCount)
                        {
                            totalAvailableResultCount = results == null ? 0 : results.TotalAvailableResultCount;
                            needsTotalAvailableResultCount = false;
                        }

                        // The loop ends only on a page with no objects, so a short last page still
                        // costs one more request. For example, 250 objects with a page size of 100
                        // take four calls returning 100, 100, 50 and 0.
                        count = 0;
                        if (results != null && results.Objects != null)
                        {
                            count = results.Objects.Count();
                            if (count > 0)
                            {
                                objects.AddRange(results.Objects);
                                object lastUidObject;
                                if (results.Objects.Last().TryGetValue("Uid", out lastUidObject))
                                {
                                    // BACKWARD-COMPAT FIX: uid on broker <= 1.3.xxx is integer, but on >= 1.4.007 it is long. To basically get the underlying value
                                    // we have to cast it into different types.
                                    if (lastUidObject is int)
                                    {
                                        lastUid = (int)lastUidObject;
                                    }
                                    else
                                    {
                                        lastUid = (long)lastUidObject;
                                    }
                                }
                                else
                                {
                                    // If the last object has no Uid, no cursor can be built. A
                                    // polling failure is raised and paging stops, but the objects
                                    // already gathered are still returned.
                                    TypeResolver<IMonitorEvents>.Instance.RaiseMonitorPollingFailure();
                                    break;
                                }
                                // The log shows progress against the first page's total, for
                                // example "Read 200/250".
                                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("BROKER POLL :: Read {0}/{1} ({2})", objects.Count, totalAvailableResultCount, operationName);
                            }
                        }
                    } while (count != 0);
                }
                catch (TimeoutException timeoutEx)
                {
                    // An exception here leaves the method, so objects read from earlier pages are
                    // not returned.
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("TimeoutException caught: {0}", timeoutEx.Message);
                    throw;
                }
                catch (EndpointNotFoundException endpointEx)
                {
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("EndpointNotFoundException caught: {0}", endpointEx.Message);
                    throw;
                }
                catch (CommunicationException commEx)
                {
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("CommunicationException caught: {0}", commEx.Message);
                    throw;
                }

                StaticLogHelper<InfrastructureLogSourceFactory>.TraceEntryExit("{0} lookup: GetBrokerObjects returning.", brokerObjectName);
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("{0} lookup: Total available result count: {1}", brokerObjectName, totalAvailableResultCount);
            }
            else
            {
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("The IBrokerQueryAdminProxy has not been initilized.");
            }

            // No results, and no proxy, both yield null rather than an empty array, so callers
            // must check for null.
            return objects.Count == 0 ? null : objects.ToArray();
        }

        /// <summary>
        /// Creates the proxy only on the first successful call. It returns false when ism is null
        /// or creation throws, and true when a proxy already exists.
        /// </summary>
        public bool Init(IInterServiceManager ism)
        {
            var output = true;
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
                    catch (Exception ex)
                    {
                        // Some exceptions can be nested, so - one level down.
                        string errMsg = string.Format(CultureInfo.InvariantCulture, "Unable to create BrokerAdminQueryClient. Error: {0}.", ex.Message);
                        if (ex.InnerException != null)
                        {
                            // GetBaseException walks to the innermost exception, so only the
                            // deepest nested message is added.
                            errMsg += string.Format(CultureInfo.InvariantCulture, " Inner Error: {0}.", ex.GetBaseException().Message);
                        }

                        StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("{0}", errMsg);
                        output = false;
                    }
                }
                else
                {
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("InterServiceManager instance cannot be null when initializing the broker proxy ");
                    output = false;
                }
            }

            // This runs on every call, even when proxy creation failed. It applies the
            // configuration returned by RegisterListener now, and the registered callback applies
            // later changes. Each call registers the callback again.
            UpdateConfiguration(virtualSiteContext.MonitorSystemConfiguration.RegisterListener(UpdateConfiguration));

            return output;
        }

        public void UpdateHeadersForTransmission(IEnumerable<MessageHeader> headers)
        {
            // The headers are stored on the concrete client created in Init. Before Init they are
            // dropped silently.
            if (_proxy != null)
            {
                (_proxy as BrokerAdminQueryClient).ExtraHeadersToSend = headers;
            }
        }

        /// <summary>
        /// MaxItemsPerBrokerPoll becomes the page size for the paging loop, and
        /// MinSecsBetweenBrokerPolls, in seconds, becomes the throttle gap. Both apply to the next
        /// GetBrokerObjects call.
        /// </summary>
        private void UpdateConfiguration(DataModel.IMonitorSystemConfiguration newConfig)
        {
            _maxBrokerResultCount = newConfig.MaxItemsPerBrokerPoll;
            _minSpanBetweenBrokerPolls = TimeSpan.FromSeconds(newConfig.MinSecsBetweenBrokerPolls);

            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Max items per Broker poll set to {0}. Secs between polls set to {1}", _maxBrokerResultCount, _minSpanBetweenBrokerPolls.TotalSeconds);
        }
    }
}
