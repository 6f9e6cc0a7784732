/*
 * Resolves computer accounts against Active Directory, authorizes callers to a service, and
 * supplies the service's endpoint, peer and database helpers. InitializeServiceCore must run first
 * because it fills the fields that the later members read. Account resolution works in three
 * stages. ResolveADAccountDetails groups records by domain and hinted domain controller.
 * GetDomainShortName then finds each domain's NetBIOS name. LookupAccounts runs batched LDAP
 * searches and writes results back through a caller-supplied helper. CheckAuthorization accepts
 * callers in a fixed order and throws UnauthorizedAccessException for anyone it cannot accept.
 */
namespace Obrotro.Fma.Sdk.ServiceCore
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.DirectoryServices;
    using System.DirectoryServices.ActiveDirectory;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.ServiceProcess;
    using System.Text;
    using System.Threading;
    using System.Globalization;
    using System.Security.Principal;

    using Obrotro.Fma.Sdk.DelegatedAdminInterfaces;
    using Obrotro.Fma.Sdk.InterServiceManager;
    using Obrotro.Fma.Sdk.InterServiceManager.Types;
    using Obrotro.Fma.Sdk.Platform;
    using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets;
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Fma.Sdk.Utilities.Config;
    using Obrotro.Fma.Sdk.Utilities.Logging;

    /// <summary>
    /// Shared base for service logic classes: derived services supply Initialize and Terminate, and
    /// the protected members here give them directory lookups, endpoint data and peer discovery on
    /// top of CommonCmdletsLogic.
    /// </summary>
    public abstract class ServiceCoreLogic : CommonCmdletsLogic, IServiceCoreLogic
    {
        #region Constants

        // Name of the AD attribute for object SID
        protected const string ObjectSid = "objectSid";
        // Name of AD attribute for SAM account name
        protected const string SamName = "sAMAccountName";
        // Name of AD attribute for DNS name
        protected const string Dns = "dnsHostName";

        private const string LdapPrefix = "LDAP://";
        /// <summary>
        /// Batch size, how many records to lookup together.
        /// </summary>
        private const int ADLookupBatchSize = 1000;
        /// <summary>
        /// Computer category filter
        /// </summary>
        private const string ComputerCategoryFilter = "objectCategory=computer";
        /// <summary>
        /// The server is not operational
        /// </summary>
        private const uint ServerNotOperationalComErrorCode = 0x8007203A;

        /// <summary>
        /// The second role that CheckAuthorization accepts without a callback; it is matched
        /// through WindowsPrincipal.IsInRole, so membership is taken from the caller's token.
        /// </summary>
        private const string OrchestrationServiceSid = "S-1-5-80-108552289-3243125077-2587266500-3956175554-449693419";

        /// <summary>
        /// Upper bound, in seconds, that VerifyStateRunning waits for the service to report
        /// Running.
        /// </summary>
        private const int StartupTimeoutSecs = 10;

        #endregion

        /// <summary>
        /// Base logger, used for both trace and error messages in every method here.
        /// </summary>
        private readonly IFmaLog log = Loggers.Base;

        #region Private Members

        /// <summary>
        /// Resolved in InitializeServiceCore; supplies ServiceRegistryName and ServiceType, so
        /// FirewallRuleName, GetPeerServiceInstances and VerifyStateRunning throw
        /// NullReferenceException if read before initialization.
        /// </summary>
        private IConstants constants;

        /// <summary>
        /// DAL Wrapper object.
        /// </summary>
        private IDalWrapper dal;

        /// <summary>
        /// Source of RegisteredServiceInstances for peer discovery; set together with dal in
        /// InitializeServiceCore and also handed to the common cmdlets layer as its service
        /// interface manager.
        /// </summary>
        private IInterServiceManager ism;

        #endregion

        #region Instantiation

        /// <summary>
        /// Initializes a new instance of the class
        /// </summary>
        protected ServiceCoreLogic()
        {
        }

        #endregion Instantiation

        public abstract void Initialize();

        public abstract void Terminate();

        #region Access Token Validation Methods

        /// <summary>
        /// Centralized authorization interface, should be used by ServiceCore plug-in implementations
        /// when allowing cross Services.
        /// </summary>
        public void DemandInterServiceAuthorization()
        {
            // Uses the base class's IsInterServiceTrusted as the final trust test, which applies
            // only after the Network Service and fixed service SID checks in CheckAuthorization
            // have both failed.
            this.CheckAuthorization(this.IsInterServiceTrusted);
        }

        /// <summary>
        /// Centralized authorization interface, should be used by ServiceCore plug-in implementations
        /// when allowing peer Services.
        /// </summary>
        public void DemandPeerServiceAuthorization()
        {
            // Same flow as DemandInterServiceAuthorization, but the final test is
            // IsPeerServiceTrusted, so only the caller-specific part of the decision differs.
            this.CheckAuthorization(this.IsPeerServiceTrusted);
        }

        /// <summary>
        /// Authorization Check for current environment with a callback.
        /// </summary>
        /// <param name="isTrusted"></param>
        private void CheckAuthorization(Func<SecurityIdentifier, bool> isTrusted)
        {
            // Role checks need a WindowsPrincipal; for any other principal type, or none, they are
            // skipped and only the callback path below can grant access.
            var identity = Thread.CurrentPrincipal as WindowsPrincipal;

            // Checks run in order and the first match returns: Network Service role, then the
            // fixed service SID role, then the isTrusted callback on the caller's user SID.
            if (identity != null)
            {
                // Check NT AUTHORITY\NETWORK SERVICE: S-1-5-20
                if (identity.IsInRole(new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null)))
                {
                    this.log.TraceMsg(FmaLog.SeverityLevel.Info, "ServiceCoreLogic.CheckAuthorization: Called by {0} who is in the local network service role", Thread.CurrentPrincipal.Identity.Name);
                    return;
                }

                // Check orchestration service
                var servicecoreSid = new SecurityIdentifier(OrchestrationServiceSid);
                // IsInRole with a SecurityIdentifier tests the groups in the caller's token, so a
                // process running as that service matches even if its user name differs.
                if (identity.IsInRole(servicecoreSid))
                {
                    this.log.TraceMsg(FmaLog.SeverityLevel.Info, "ServiceCoreLogic.CheckAuthorization: Called by {0} who is in the role of a known service account", Thread.CurrentPrincipal.Identity.Name);

                    return;
                }
            }

            // Null-conditional access means a missing principal gives a null identity here and
            // falls through to the exception instead of throwing NullReferenceException.
            var wid = Thread.CurrentPrincipal?.Identity as WindowsIdentity;

            // If current identity is a Windows identity and trusted
            if (wid != null && isTrusted(wid.User))
            {
                this.log.TraceMsg(FmaLog.SeverityLevel.Info, "ServiceCoreLogic.CheckAuthorization: Called by {0} who is a trusted principal", Thread.CurrentPrincipal.Identity.Name);
                return;
            }

            // The exception message carries the caller's name, or the literal "unknown" when no
            // name is available, so the denied caller can be identified from the exception alone.
            var principal = string.IsNullOrEmpty(Thread.CurrentPrincipal?.Identity?.Name) ? "unknown" : (Thread.CurrentPrincipal?.Identity?.Name);
            this.log.TraceErr("ServiceCoreLogic.CheckAuthorization: Called by '{0}' who is not a known principal", principal);
            throw new UnauthorizedAccessException(principal);
        }

        #endregion Access Token Validation Methods
        
        /// <summary>
        /// Resolve SamAccountNames for supplied account identities
        /// </summary>
        /// <typeparam name="T">Type of Record to resolve</typeparam>
        /// <param name="identities">List of records to be resolved</param>
        /// <param name="helper">Helper object providing flexibility in type of API records</param>
        /// <exception cref="DirectoryServicesCOMException">Exception indicating error communicating with Domain Controller</exception>
        /// <returns>The resolved list of items</returns>
        protected Tuple<IList<T>, IList<T>> ResolveADAccountDetails<T>(IEnumerable<T> identities, ResolveADAccountsHelper<T> helper)
        {
            // Returns a pair: Item1 holds records resolved into AD details, Item2 holds records
            // that could not be resolved. Every input record ends in at most one of the two lists
            // unless the helper's equality makes two records equal.
            using (var m = new MethodLogger(string.Format("{0}.ResolveADAccountDetails", typeof(ServiceCoreLogic).FullName)))
            {
                var success = new List<T>();
                var notFound = new List<T>();

                // Distinct domains drive the outer loop, so each domain is contacted once however
                // many records name it.
                var domains = new HashSet<string>();

                // Records with no controller hint, keyed by domain; they are searched through the
                // forest global catalog.
                var directLookups = new Dictionary<string, List<T>>();
                // Records with a hint, keyed by domain and then by controller name, so each hinted
                // controller is queried once for all of its records.
                var hintLookups = new Dictionary<string /*domain*/, IDictionary<string /*DC*/, List<T>>>();

                foreach (var identity in identities)
                {
                    // Grab the domain and last known DC to try
                    var domainControllerAndDomain = helper.DomainAndControllerHint(identity);

                    var domain = domainControllerAndDomain.Item1;
                    domains.Add(domain);

                    // An empty or null controller name sends the record to directLookups. For
                    // example, records ("DOM1", "") and ("DOM1", "dc1") land in
                    // directLookups["DOM1"] and hintLookups["DOM1"]["dc1"].
                    var dc = domainControllerAndDomain.Item2;

                    // Sort allocating based on use of last known DC, or DNS retrievd DC
                    if (string.IsNullOrEmpty(dc))
                    {
                        if (!directLookups.ContainsKey(domain))
                        {
                            directLookups[domain] = new List<T>();
                        }

                        directLookups[domain].Add(identity);
                    }
                    else
                    {
                        if (!hintLookups.ContainsKey(domain))
                        {
                            hintLookups[domain] = new Dictionary<string, List<T>>();
                        }

                        if (!hintLookups[domain].ContainsKey(dc))
                        {
                            hintLookups[domain][dc] = new List<T>();
                        }

                        hintLookups[domain][dc].Add(identity);
                    }
                }

                // A failure in one domain is caught per iteration, so the other domains are still
                // processed.
                foreach (var domainName in domains)
                {
                    try
                    {
                        // Binding the Domain object first lets GetDomainShortName read the
                        // domain's own directory entry and lets direct lookups reach the forest's
                        // global catalog.
                        using (var domain = System.DirectoryServices.ActiveDirectory.Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain, domainName)))
                        {
                            // Hinted controllers are tried before the direct lookup so that
                            // records whose hint fails can be appended to directLookups and still
                            // be searched in the same iteration.
                            if (hintLookups.ContainsKey(domainName))
                            {
                                foreach (var dcName in hintLookups[domainName].Keys)
                                {
                                    bool inDomain = false;
                                    var recordsToCheck = hintLookups[domainName][dcName];

                                    try
                                    {
                                        // Connects to the named server rather than letting the
                                        // locator choose, which is what makes the hint meaningful.
                                        DomainController directDc = DomainController.GetDomainController(new DirectoryContext(DirectoryContextType.DirectoryServer, dcName));

                                        using (var searcher = directDc.GetDirectorySearcher())
                                        {
                                            // Passing the hint lets GetDomainShortName read
                                            // RootDSE from the same controller instead of locating
                                            // another one.
                                            var shortDomainName = this.GetDomainShortName(domain, dcName);
                                            notFound.AddRange(this.LookupAccounts(recordsToCheck, searcher, success, shortDomainName, helper));
                                            // Set only after LookupAccounts returns, so any caught
                                            // failure before this point leaves inDomain false and
                                            // triggers the fallback below.
                                            inDomain = true;
                                        }
                                    }
                                    catch (ActiveDirectoryObjectNotFoundException)
                                    {
                                        this.log.TraceMsg("The hint domain controller can't be contacted, falling back to direct.");
                                    }
                                    catch (COMException ce)
                                    {
                                        // Only "server not operational" is treated as an
                                        // unreachable hint. Any other COMException is rethrown,
                                        // reaches the outer catch and goes through
                                        // HandleADException, which then marks this domain's
                                        // unfinished records as not found.
                                        if ((uint)ce.ErrorCode != ServerNotOperationalComErrorCode)
                                        {
                                            throw;
                                        }
                                    }

                                    // Fallback: the hint's records join the domain's direct list
                                    // and are searched through the global catalog below.
                                    if (!inDomain)
                                    {
                                        this.log.TraceMsg("No domain controller found for hint, falling back to direct.");
                                        if (!directLookups.ContainsKey(domainName))
                                        {
                                            directLookups[domainName] = new List<T>();
                                        }

                                        directLookups[domainName].AddRange(recordsToCheck);
                                    }
                                }
                            }

                            // Runs after the hint loop, so this list includes both the unhinted
                            // records and any records moved here from failed hints.
                            if (directLookups.ContainsKey(domainName))
                            {
                                List<T> recordsToCheck = directLookups[domainName];

                                // With no hint, the short name comes from a controller located for
                                // the domain.
                                var shortDomainName = this.GetDomainShortName(domain, null);
                                notFound.AddRange(this.LookupDomainAccounts(shortDomainName, domain, recordsToCheck, success, helper));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions whose exact type HandleADException does not list are rethrown
                        // and abort the whole call, discarding the lists built so far.
                        if (!HandleADException(ex))
                        {
                            throw;
                        }

                        if (directLookups.ContainsKey(domainName))
                        {
                            // Only records not yet placed in either list are failed, so records
                            // already resolved before the exception keep their results. Contains
                            // uses T's equality, so reference types are matched by identity unless
                            // T overrides Equals.
                            var pendingDirect = directLookups[domainName].Where(x => !success.Contains(x) && !notFound.Contains(x)).ToList();
                            // Failed records get the selector value as both name and SID and an
                            // empty GUID, the same shape LookupAccounts uses for records it cannot
                            // match.
                            pendingDirect.ForEach((x) => { helper.Setter(x, helper.Selector(x), helper.Selector(x), Guid.Empty); });
                            notFound.AddRange(pendingDirect);
                        }

                        if (hintLookups.ContainsKey(domainName))
                        {
                            foreach (var host in hintLookups[domainName].Keys)
                            {
                                // Same handling for every hinted controller of the domain,
                                // including controllers whose records had already moved to the
                                // direct list.
                                var pendingHint = hintLookups[domainName][host].Where(x => !success.Contains(x) && !notFound.Contains(x)).ToList();
                                pendingHint.ForEach((x) => { helper.Setter(x, helper.Selector(x), helper.Selector(x), Guid.Empty); });
                                notFound.AddRange(pendingHint);
                            }
                        }

                    }
                }

                // Result order follows processing order: domain by domain, hinted controllers
                // before direct lookups, not input order.
                return new Tuple<IList<T>, IList<T>>(success, notFound);
            }
        }

        /// <summary>
        /// Backup validation when reading back SID from database column to workaround issues in Microsoft SqlDataReader of treating SID as Unicode default.
        /// </summary>
        /// <param name="sid">The SID to check against</param>
        /// <returns>an LDAP search term comparer based on valid SID value.</returns>
        protected string GetAccountLdapSidComparer(string sid)
        {
            // Stays empty if the factory throws ArgumentException or returns null, and both cases
            // produce an empty comparer string.
            string val = string.Empty;

            try
            {
                var result =
                    NTAccountSidFactory.BuildSecurityIdentifier(sid);

                if (result != null)
                {
                    val = result.Value;
                }
            }
            catch (ArgumentException ae)
            {
                this.log.TraceErr("The SID Identifier could not be built, exception: {0}.", ae.Message);
            }

            if (string.IsNullOrEmpty(val))
            {
                this.log.TraceErr("The SID Identifier was empty");
                return string.Empty;
            }

            // Produces a single filter term of the form (objectSid=<value>), where the value is
            // the string form of the SecurityIdentifier rebuilt by the factory.
            return string.Format(CultureInfo.InvariantCulture, "({0}={1})", ObjectSid, val);
        }

        /// <summary>
        /// Get SAM account name lookup term for LDAP comparer
        /// </summary>
        /// <param name="name">The name to use for comparison</param>
        /// <returns>An LDAP search name comparer based on SamAccountName</returns>
        protected static string GetAccountLdapNameComparer(string name)
        {
            // A dot selects the dnsHostName attribute, otherwise sAMAccountName. For example,
            // "pc1.dom" gives (dnsHostName=pc1.dom) and "PC1$" gives (sAMAccountName=PC1$).
            if (name.IndexOf('.') != -1)
            {
                return string.Format(CultureInfo.InvariantCulture, "({0}={1})", Dns, EscapeLdapFilterValue(name));
            }

            return string.Format(CultureInfo.InvariantCulture, "({0}={1})", SamName, EscapeLdapFilterValue(name));
        }

        /// <summary>
        /// Escapes the characters that have a special meaning in an LDAP filter value.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            // Backslash is replaced first so the backslashes added by the later replacements are
            // not escaped again. For example, a*b becomes a\2ab and x(1) becomes x\281\29.
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }

        /// <summary>
        /// Get the Logical NetBiosName from a Domain name, note, if cannot find with ActiveDirectory API calls, will attempt LDAP directly
        /// </summary>
        /// <param name="domain">Domain for lookup</param>
        /// <param name="domainControllerNameHint">Last Known DomainController to lookup Domain using, can be null</param>
        /// <exception cref="ArgumentNullException">If no domain specified</exception>
        /// <exception cref="COMException">If unable to contact domain, or configuration container</exception>
        /// <returns>The NetBios name of the child domain.</returns>
        private string GetDomainShortName(System.DirectoryServices.ActiveDirectory.Domain domain, string domainControllerNameHint)
        {
            // Returns the NetBIOS name of the domain. The lookup falls back in steps: the default
            // is the domain entry's "name" property, and it is replaced by the crossRef's
            // nETBIOSName when the RootDSE and partition search succeed.
            if (domain == null)
            {
                throw new ArgumentNullException("domain", "domain must be supplied");
            }

            string ldapServicesUri = null;
            string dns = null;

            // A hint is used by reading dnsHostName from that server's RootDSE; a non-empty result
            // keeps ldapServicesUri pointing at the hint server.
            if (!string.IsNullOrEmpty(domainControllerNameHint))
            {
                this.log.TraceMsg("Getting Domain Controller info for domain {0} using hint {1}", domain, domainControllerNameHint);

                ldapServicesUri = string.Format(CultureInfo.InvariantCulture, "{0}{1}/RootDSE", LdapPrefix, domainControllerNameHint);

                using (var entry = new DirectoryEntry(ldapServicesUri))
                {
                    dns = entry.Properties[Dns].Value.ToString();
                }
            }

            // Also reached when the hint's RootDSE has an empty dnsHostName, so a blank value from
            // the hint server still falls back to locating a controller.
            if (string.IsNullOrEmpty(dns))
            {
                this.log.TraceMsg("Getting Domain Controller info for domain {0} not using hint", domain);
                this.log.TraceMsg("Validating Domain is supplied");

                DomainController directoryServiceDomainController;
                try
                {
                    this.log.TraceMsg("Locating Domain Controller for Domain");
                    directoryServiceDomainController = domain.FindDomainController();
                }
                catch (Exception ex)
                {
                    // These four types mean no controller could be found, and the method returns
                    // an empty string instead of a name. Any other exception propagates to the
                    // caller.
                    if (ex is ActiveDirectoryObjectNotFoundException || ex is ActiveDirectoryOperationException || ex is ObjectDisposedException || ex is ArgumentException)
                    {
                        this.log.TraceMsg("Cannot locate the target Domain - {0}", ex.ToString());

                        return string.Empty;
                    }

                    throw;
                }

                // Formats the located controller into the RootDSE path; the controller object is
                // converted to text by string formatting.
                ldapServicesUri = string.Format(CultureInfo.InvariantCulture, "{0}{1}/RootDSE", LdapPrefix, directoryServiceDomainController);
            }

            // Read before the partition search so a name is still returned when RootDSE lacks
            // either naming context or no crossRef matches.
            var flatname = domain.GetDirectoryEntry().Properties["name"].Value.ToString();

            using (var rootdse = new DirectoryEntry(ldapServicesUri))
            {
                // Both naming contexts are required: defaultNamingContext identifies the domain's
                // crossRef, and configurationNamingContext locates the Partitions container.
                if (rootdse.Properties.Contains("defaultNamingContext") && rootdse.Properties.Contains("configurationNamingContext"))
                {
                    var defaultNamingContext = rootdse.Properties["defaultNamingContext"].Value.ToString();

                    using (
                        var partitionEntry =
                            new DirectoryEntry(
                                LdapPrefix + domain.Name + "/cn=Partitions," +
                                rootdse.Properties["configurationNamingContext"].Value))
                    {
                        var searcher = new DirectorySearcher(partitionEntry);

                        // Matches the crossRef whose ncName equals the domain's naming context;
                        // that object carries the nETBIOSName attribute.
                        searcher.Filter = "(&(objectCategory=crossRef)(ncName=" + defaultNamingContext + "))";
                        searcher.SearchScope = SearchScope.Subtree;
                        searcher.PropertiesToLoad.Add("nETBIOSName");

                        // FindOne returns null when nothing matches, and flatname then keeps the
                        // value read from the domain entry.
                        var sr = searcher.FindOne();

                        if (sr != null)
                        {
                            flatname = sr.Properties["nETBIOSName"][0].ToString();
                        }
                    }
                }
            }

            return flatname;
        }
        
        /// <summary>
        /// Handle AD Operation exceptions
        /// </summary>
        /// <param name="ex">Exception to handle</param>
        /// <returns>Indicates if exception was handled</returns>
        private bool HandleADException(Exception ex)
        {
            // Compares exact runtime types, so subclasses are not treated as handled unless
            // listed. DirectoryServicesCOMException, which derives from COMException, is therefore
            // listed separately.
            var exceptionType = ex.GetType();
            this.log.TraceErr("Handling AD Operation exception {0}", ex);

            if (exceptionType == typeof(ActiveDirectoryServerDownException) ||
                exceptionType == typeof(ActiveDirectoryObjectNotFoundException) ||
                exceptionType == typeof(ActiveDirectoryOperationException) ||
                exceptionType == typeof(DirectoryServicesCOMException) ||
                exceptionType == typeof(COMException))
            {
                // Returning true tells ResolveADAccountDetails to mark the domain's unfinished
                // records as not found and carry on with the next domain.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Lookup per account matching, COM exceptions and failed comparisons are ignored.
        /// </summary>
        /// <param name="accounts">List of accounts to resolve</param>
        /// <param name="searcher">DirectoryServices directory searcher to use</param>
        /// <param name="identities">Return Resolved accounts here</param>
        /// <param name="domain">Domain these accounts should be associated with</param>
        /// <param name="resolveAdAccountsHelper">Callback helper for domain (and optional host) extraction, domain name assignment, accepts Preferred and Machinename records.</param>
        /// <typeparam name="T">Type of record to lookup</typeparam>
        /// <returns>List of accounts that could not be resolved</returns>
        private IList<T> LookupAccounts<T>(
                                            List<T> accounts,
                                            DirectorySearcher searcher,
                                            List<T> identities,
                                            string domain,
                                            ResolveADAccountsHelper<T> resolveAdAccountsHelper)
        {
            // The selector value is the lookup key: it is passed to ComparisonBuilder for the
            // filter and compared against the SID, sAMAccountName and dnsHostName of each result.
            var selector = resolveAdAccountsHelper.Selector;

            // Collects records whose key found no result in its batch; resolved records go to the
            // identities list supplied by the caller instead.
            List<T> notFound = new List<T>();

            // type to account map
            var mappedAccounts = new Dictionary<string, IList<T>>();

            // Grouping by key sends one filter term per distinct key, so duplicate records share
            // one search result.
            accounts.ForEach(
                                (x) =>
                                {
                                    var account = selector(x);

                                    if (!mappedAccounts.ContainsKey(account))
                                    {
                                        mappedAccounts[account] = new List<T>();
                                    }

                                    // if we have the same account credented multiple times,
                                    // or both SAM and DNS, the values should be resolved
                                    // by the combination of record identity and matched identity
                                    mappedAccounts[account].Add(x);
                                });

            this.log.TraceMsg("Resolving {0} accounts in batches of {1}", accounts.Count, ADLookupBatchSize);

            // Each pass removes every key in its chunk, whether it matched or not, so the loop
            // ends. For example, 2500 keys run as batches of 1000, 1000 and 500.
            while (mappedAccounts.Count > 0)
            {
                // Take returns the next keys still in the map because earlier batches removed
                // theirs.
                var chunk = mappedAccounts.Keys.Take(ADLookupBatchSize).ToList();

                this.log.TraceMsg("Resolving {0} AD accounts", chunk.Count);

                var filterBuilder = new StringBuilder();

                // The filter ANDs the computer category with an OR of one term per key, giving
                // (&(objectCategory=computer)(|term1term2...)).
                filterBuilder.Append("(&(" + ComputerCategoryFilter + ")(|");

                var addedRecords = 0;
                foreach (var c in chunk)
                {
                    filterBuilder.Append(resolveAdAccountsHelper.ComparisonBuilder(c));
                    addedRecords++;
                }

                // Always true for a non-empty chunk; the closing "))" completes both the OR and
                // the AND opened above.
                if (addedRecords > 0)
                {
                    filterBuilder.Append("))");
                    searcher.Filter = filterBuilder.ToString();

                    // The three maps use OrdinalIgnoreCase, so a key matches an attribute value
                    // regardless of letter case.
                    var resultsListBySid = new Dictionary<string, SearchResult>(StringComparer.OrdinalIgnoreCase);
                    var resultsListByDnsHostName = new Dictionary<string, SearchResult>(StringComparer.OrdinalIgnoreCase);
                    var resultsListByMachineName = new Dictionary<string, SearchResult>(StringComparer.OrdinalIgnoreCase);

                    // Results are indexed first and matched to keys afterwards, because the single
                    // OR query returns results in no fixed order relative to the keys.
                    using (SearchResultCollection resultsList = searcher.FindAll())
                    {
                        foreach (SearchResult value in resultsList)
                        {
                            // Try extracting elements (SID, dnsHostName, samAccountName)
                            // if not good then ignore, these will be handled individually afterwards
                            if (value.Properties[ObjectSid].Count > 0)
                            {
                                try
                                {
                                    // The objectSid attribute holds binary data; it is converted
                                    // to the S-1-... string form so SID keys can be compared as
                                    // text.
                                    var sid = new SecurityIdentifier((byte[])value.Properties[ObjectSid][0], 0).Value;
                                    resultsListBySid[sid] = value;
                                }
                                catch (Exception)
                                {
                                    // This would be a highly unlikely case where
                                    // the SID attribute might have more than just a SID value
                                    this.log.TraceMsg("Unexpected SID format, ignoring result");
                                }
                            }

                            if (value.Properties[SamName].Count > 0)
                            {
                                // A later result with the same attribute value overwrites an
                                // earlier one, and the same applies to the SID and DNS maps.
                                resultsListByMachineName[value.Properties[SamName][0].ToString()] = value;
                            }

                            if (value.Properties[Dns].Count > 0)
                            {
                                resultsListByDnsHostName[value.Properties[Dns][0].ToString()] = value;
                            }
                        }
                    }

                    var processed = new List<string>();

                    foreach (var c in chunk)
                    {
                        SearchResult value;

                        // prefer the DNS names 
                        if (!resultsListByDnsHostName.TryGetValue(c, out value) && !resultsListByMachineName.TryGetValue(c, out value))
                        {
                            resultsListBySid.TryGetValue(c, out value);
                        }

                        if (value != null)
                        {
                            // Every record that shares the key gets the same result, so duplicate
                            // inputs all resolve together.
                            foreach (T account in mappedAccounts[c])
                            {
                                // Missing attributes become empty strings rather than failing, so
                                // a result without objectSid still resolves, with an empty SID.
                                var sid = value.Properties[ObjectSid].Count > 0
                                        ? new SecurityIdentifier((byte[])value.Properties[ObjectSid][0], 0).Value
                                        : string.Empty;
                                var samName = value.Properties[SamName].Count > 0
                                                ? value.Properties[SamName][0].ToString()
                                                : string.Empty;

                                var guidBytes = value.Properties["objectGuid"].Count > 0 ? value.Properties["objectGuid"][0] as byte[] : null;
                                var objectGuid = Guid.Empty;

                                if (guidBytes != null)
                                {
                                    objectGuid = new Guid(guidBytes);
                                }

                                // The name is written as short domain, backslash, SAM name. For
                                // example, "DOM" and "PC1$" give "DOM\PC1$"; an empty short domain
                                // leaves just a leading backslash.
                                resolveAdAccountsHelper.Setter(account, domain + @"\" + samName, sid, objectGuid);

                                identities.Add(account);
                            }

                            processed.Add(c);
                            // Removing the key ensures that the failure loop below and the next
                            // batch both skip it.
                            mappedAccounts.Remove(c);
                        }
                    }

                    // Since no more records are expected for this batch, fail the remainder
                    foreach (var invalid in chunk.Where(x => !processed.Contains(x)).ToList())
                    {
                        // Unmatched records get the key as both name and SID and an empty GUID
                        // before being reported, so callers can still tell them apart.
                        foreach (T account in mappedAccounts[invalid])
                        {
                            resolveAdAccountsHelper.Setter(account, resolveAdAccountsHelper.Selector(account), resolveAdAccountsHelper.Selector(account), Guid.Empty);
                            notFound.Add(account);
                        }

                        mappedAccounts.Remove(invalid);
                    }
                }
            }

            return notFound;
        }

        /// <summary>
        /// Direct lookups search the forest's global catalog rather than one domain controller; the
        /// domain's short name is still used to prefix resolved names.
        /// </summary>
        private IList<T> LookupDomainAccounts<T>(
            string shortDomainName,
            System.DirectoryServices.ActiveDirectory.Domain domain,
            List<T> accounts,
            List<T> identityRecords,
            ResolveADAccountsHelper<T> helper)
        {
            using (var globalCatalog = domain.Forest.FindGlobalCatalog())
            using (var searcher = globalCatalog.GetDirectorySearcher())
            {
                // The global catalog and its searcher are disposed when this returns, after
                // LookupAccounts has finished its batches.
                return LookupAccounts<T>(accounts, searcher, identityRecords, shortDomainName, helper);
            }
        }

        /// <summary>
        /// Test Database Access
        /// </summary>
        /// <returns>The error record, or a success record if the database is accessible</returns>
        public override ReturnRecord TestDatabaseAccess()
        {
            // The schema version query serves only as a database probe; the returned version is
            // ignored.
            ReturnRecord outBrokerRetRecord;
            Version outVersion;

            // Test DB Access by requesting schema version.
            this.dal.VersionGetCurrentDBSchemaVersion(out outBrokerRetRecord, out outVersion);

            // A null record from the data layer is read as success and turned into a NoError
            // record.
            return outBrokerRetRecord ?? ReturnRecord.CreateRecord(ReturnCode.NoError);
        }

        #region Psuedo constants

        /// <summary>
        /// The firewall rule is named after the service's registry name, so it needs the constants
        /// that InitializeServiceCore sets.
        /// </summary>
        protected string FirewallRuleName
        {
            get
            {
                return this.constants.ServiceRegistryName;
            }
        }

        /// <summary>
        /// Return installed ports for given Web Service
        /// </summary>
        protected int[] GetFirewallPorts()
        {
            // Reads the running executable's configuration each call, so configuration edits are
            // seen without a restart of this object.
            var configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            // Endpoints without a binding are dropped. Uri.Port returns -1 when a scheme has no
            // known default, and such ports are filtered out. For example, two endpoints on port
            // 443 and one on port 80 give { 443, 80 }.
            return base.GetEndpointDefinitions(configuration)
                .Where((EndpointDefinition e) => !string.IsNullOrWhiteSpace(e.Binding))
                .Select(e => new Uri(e.EndpointAddress)).Select(e => e.Port)
                .Where(e => e > 0).Distinct().ToArray();
        }

        protected ComponentUrl[] GetHttpUrls()
        {
            var configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            // Unlike GetFirewallPorts, this keeps one entry per endpoint, including duplicate
            // ports, with the path and a secure flag.
            return base.GetEndpointDefinitions(configuration)
                .Where(e => !string.IsNullOrWhiteSpace(e.Binding))
                .Select(e => new Tuple<Uri, bool>(new Uri(e.EndpointAddress), e.BindingConfiguration.Equals("ODataHttps", StringComparison.OrdinalIgnoreCase) || e.BindingConfiguration.Equals("ServiceWsHttpsBinding", StringComparison.OrdinalIgnoreCase)))
                .Select(e => new ComponentUrl((ushort)e.Item1.Port, e.Item1.AbsolutePath, e.Item2))
                .ToArray();
        }

        protected ServiceInstance[] GetPublishedServiceInstances()
        {
            ServiceInstance[] serviceInstances;

            // Callers get null rather than an empty array when the base lookup fails, so they must
            // check for null.
            if (!base.GetServiceInstances(out serviceInstances).IsSuccess)
            {
                return null;
            }

            return serviceInstances;
        }

        protected ServiceInstance[] GetPeerServiceInstances()
        {
            // Peers are registered instances of the same service type whose interface type is
            // exactly "Peer"; both tests are ordinal and case-sensitive.
            return this.ism.RegisteredServiceInstances.Where(
                                                             (ServiceInstance x) =>
                                                                 (this.constants.ServiceType.Equals(
                                                                     x.ServiceType, StringComparison.Ordinal)
                                                                  && "Peer".Equals(
                                                                      x.InterfaceType, StringComparison.Ordinal))
                                                 ).ToArray();
        }

        protected ServiceInstance[] GetReachablePeerServiceInstances()
        {
            // Reachability is decided by the base class, which is given only the peer list built
            // above.
            var allInstances = this.GetPeerServiceInstances();

            return base.GetReachableServiceInstances(allInstances);
        }

        #endregion

        #region Init

        /// <summary>
        /// Initialize ServiceCore Logic
        /// </summary>
        protected void InitializeServiceCore(SiteDataStoreConnection siteConnection, ISchemaProvider schemaProvider)
        {
            // Takes the default implementations from TypeResolver and passes them to the overload
            // below, which does the actual field setup.
            var dal = TypeResolver<IDalWrapper>.Instance;
            var ccdal = TypeResolver<Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets.IDalWrapper>.Instance;

            var isvc = TypeResolver<IInterServiceManager>.Instance;

            var delegatedAdminProvider = TypeResolver<IDelegatedAdminProvider>.Instance;

            var configurationLoggingProvider = TypeResolver<Obrotro.ConfigurationLogging.Client.IConfigurationLoggingProvider>.Instance;

            this.InitializeServiceCore(siteConnection, schemaProvider, dal, ccdal, isvc, delegatedAdminProvider, configurationLoggingProvider);
        }

        /// <summary>
        /// Initialize ServiceCore Logic
        /// </summary>
        protected void InitializeServiceCore(SiteDataStoreConnection siteConnection, 
            ISchemaProvider schemaProvider, 
            IDalWrapper inDal,
            Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets.IDalWrapper inCCDalWrapper,
            IInterServiceManager inIsm, 
            IDelegatedAdminProvider inDA,
            Obrotro.ConfigurationLogging.Client.IConfigurationLoggingProvider inCL)
        {
            // Initialize cached properties
            this.constants = TypeResolver<IConstants>.Instance;

            // The data layer this object keeps is the service-specific one; the common cmdlets
            // wrapper is passed on to the base class instead.
            this.dal = inDal;

            this.ism = inIsm;
            var serviceInterfaceManager = inIsm;

            // Base initialization runs after this class's fields are set, and the same
            // inter-service manager is shared by both layers.
            this.InitializeCommonCmdlets(siteConnection,
                                            schemaProvider,
                                            inCCDalWrapper,
                                            serviceInterfaceManager,
                                            inDA,
                                            inCL);
        }

        #endregion

        #region State

        public virtual void VerifyStateRunning()
        {
            // Looks up the Windows service by the registry name from constants, so it needs
            // initialization to have run.
            var serviceController = new ServiceController(this.constants.ServiceRegistryName);
            // WaitForStatus throws System.ServiceProcess.TimeoutException if the service does not
            // reach Running within StartupTimeoutSecs, and returns quietly otherwise.
            serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(StartupTimeoutSecs));
        }

        #endregion
    }
}
