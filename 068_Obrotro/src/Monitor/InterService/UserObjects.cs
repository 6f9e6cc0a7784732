using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Runtime.Remoting.Messaging;
using System.Security.Principal;
using System.Threading;

using Obrotro.Fma.Sdk.DelegatedAdminInterfaces;
using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.Logic;
using Constants = Obrotro.Monitor.Logic.Constants;

namespace Obrotro.Monitor.InterService
{
    /// <summary>
    /// Represents the data required for checking user objects.
    /// This class is safe for concurrent access across multiple threads.
    /// </summary>
    public class UserObjects : IUserObjects
    {
        private readonly IDelegatedAdminProvider _daProxy;
        private readonly ConcurrentDictionary<string, CachedItem>[] _cache;

        public UserObjects(IDelegatedAdminProvider proxy)
            : this()
        {
            _daProxy = proxy;

            // retrieve MonitorSystemConfiguration and register for updates:
            MonitorSystemConfiguration monitorSystemConfiguration;
            // In the virtual site case, the expiry is read once from the site context and no
            // listener is registered, so later configuration changes do not affect this instance.
            if (VirtualSiteManager.Initialized)
            {
                monitorSystemConfiguration = ((MonitorVirtualSiteContextBase)CallContext.LogicalGetData("VirtualSiteContext")).MonitorSystemConfiguration;
                // PermissionsCacheExpiration is in minutes. For example, a value of 5 gives a 5
                // minute lifetime.
                CacheExpirationPeriod = new TimeSpan(0, monitorSystemConfiguration.PermissionsCacheExpiration, 0);
            }
            else
            {
                monitorSystemConfiguration = MonitorSystemConfiguration.GetInstance();
                // The listener updates the expiry whenever the configuration changes. The value
                // returned at registration sets the initial period.
                var currentConfiguration = monitorSystemConfiguration.RegisterListener((configuration) =>
                {
                    CacheExpirationPeriod = new TimeSpan(0, configuration.PermissionsCacheExpiration, 0);
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Delegated Admin Check: PermissionsCacheExpiration on cache {0} set to {1} min", GetHashCode(), CacheExpirationPeriod);
                });
                CacheExpirationPeriod = new TimeSpan(0, currentConfiguration.PermissionsCacheExpiration, 0);
            }
        }

        public TimeSpan CacheExpirationPeriod { get; set; }

        /// <summary>
        /// Each access runs the cache lookup, and on a miss it queries the broker.
        /// </summary>
        public FmaServiceObjects DesktopGroups { get { return GetUserObjects().DesktopGroups; } }
        public FmaServiceObjects Catalogs { get { return GetUserObjects().Catalogs; } }
        public FmaServiceObjects AllBrokerObjects
        {
            get
            {
                // The result is desktop group ids first, then catalog ids. Duplicates are not
                // removed.
                var objects = new List<Guid>(this.DesktopGroups.Items);
                objects.AddRange(this.Catalogs.Items);
                return new FmaServiceObjects(objects.ToArray());
            }
        }
        public bool IsScopeAll { get { return GetUserObjects().IsScopeAll; } }
        public List<BrokerController> Controllers { get { return GetUserObjects().Controllers; } }
        /// <summary>
        /// Shortcut to get a list of controller uuids
        /// </summary>
        /// <returns>List of controller uuids</returns>
        public List<Guid> ControllerUuids { get { return Controllers.Select(x => x.Uuid).ToList(); } }

        /// <summary>
        /// This is not cached. Every read asks the delegated admin provider again.
        /// </summary>
        public bool DissmissAlertsEnabled { get { return (CheckDissmissAlerts()); } }

        /// <summary>
        /// Defines the way caches are segregated among multiple types within the same process.
        /// </summary>
        public enum CacheType
        {
            CatalogsCache = 0,
            DesktopGroupsCache,
            ControllersCache,
            Last
        }

        enum OperationType
        {
            GetCatalog = 0,
            GetDesktopGroup,
            GetController,
        }

        #region Internal methods/properties

        #region Provide shims to permit unit testing

        /// <summary>
        /// Gets an ordered list of broker object guids that the caller has access to.
        /// If any of the list is null, this indicates that broker object scopes are not in use.
        /// </summary>
        /// <param name="operationNames">Operation names to check permissions for</param>
        /// <returns>List of object ids that are in scope for the passed operations, a null list for an operation indicates no scopes are defined to control those objects and an empty list means user should have no access to them</returns>
        private Guid[][] GetScopes(string[] operationNames)
        {
            return _daProxy.CheckScopePermissions(operationNames);
        }

        /// <summary>
        /// Gets an array of broker object guids that the caller has access to.
        /// Null list indicates that broker object scopes are not in use.
        /// </summary>
        /// <param name="operation">Operation name to check permissions for</param>
        /// <returns>List of object ids that are in scope for the passed operation, a null list indicates no scopes are defined to control those objects and an empty list means user should have no access to them</returns>
        private Guid[] GetScopes(string operation)
        {
            // Asks for a single operation and unwraps the first inner array, which keeps its
            // null-versus-empty meaning.
            return GetScopes(new string[] { operation })[0];
        }

        /// <summary>
        /// Returns the windows identity for the client.
        /// </summary>
        /// <returns></returns>
        private static WindowsIdentity GetWindowsIdentity()
        {
            // Inside a WCF call the identity comes from the service security context. Outside one
            // it falls back to the thread principal, and the result is null if that principal is
            // not Windows based.
            if (OperationContext.Current != null)
            {
                return OperationContext.Current.ServiceSecurityContext.WindowsIdentity;
            }
            else
            {
                return Thread.CurrentPrincipal.Identity as WindowsIdentity;
            }
        }

        /// <summary>
        /// Builds the caller's visible catalogs, desktop groups and controllers, returning a cached
        /// result for this user and tenant when one is fresh. Broker timeouts and communication
        /// errors are caught and logged, and leave the affected lists empty or unset instead of
        /// throwing.
        /// </summary>
        private CachedBrokerObjects GetUserObjects()
        {
            Guid[] requestedIds = null;
            bool fetchSucceeded = true;

            //TenantScope is only non-empty in VirtualSiteScenario. For non-MT scenarios, string.Empty.
            string tenantScope = GetTenantScope();

            // A cache hit needs both catalogs and desktop groups. Controllers may still be null on
            // a hit.
            var cachedBrokerObjects = CheckCachedAccess(tenantScope);
            if (cachedBrokerObjects == null)
            {
                cachedBrokerObjects = new CachedBrokerObjects();
            }
            else
            {
                return cachedBrokerObjects;
            }


            //Create the Scope Type enum to silo the behavior between catalogs, DGs and controllers
            //The caching is per-type as well. i.e., there will be 3 different caches for these 3 enums.

            string[] scopeOperation = new string[]
                {Constants.GetCatalogOperationName,
                Constants.GetDesktopGroupOperationName,
                Constants.GetControllerOperationName};

            // Only two entries, indexed by OperationType; the controller operation never reaches
            // the code that reads this array.
            string[] scopeType = new string[] { "Catalog", "DesktopGroup" };

            //Perform an up-front check for what access me and my groups are allowed to have.
            var scopeGuids = GetScopes(scopeOperation);
            // No scopes are in use when every per-operation list is null.
            cachedBrokerObjects.IsScopeAll = scopeGuids == null || scopeGuids.All(scopes => scopes == null);

            //Define a list of lambdas to get the visible objects based on the enum type.
            //In the case of Catalogs and Desktop Groups, we can directly use the UUID as a key into the
            //objects. (We only need the UUID).
            Action<Dictionary<string, object>[]>[] visibleObjectsAction = new Action<Dictionary<string, object>[]>[]
            {
                (visibleObjects) => { requestedIds = visibleObjects.Select(visibleObject => (Guid) visibleObject["UUID"]).ToArray(); StaticLogHelper<ApiLogSourceFactory>.TraceMsg("GetUserObjects: access granted on {0} catalogs", requestedIds.Length); },
                (visibleObjects) => { requestedIds = visibleObjects.Select(visibleObject => (Guid) visibleObject["UUID"]).ToArray(); StaticLogHelper<ApiLogSourceFactory>.TraceMsg("GetUserObjects: access granted on {0} desktop groups", requestedIds.Length); },
            };

            //If the broker returns null, set to just empty objects.
            Action[] setEmptyObjects = new Action[] 
            {
                (() => requestedIds = new Guid[0]),
                (() => requestedIds = new Guid[0])
            };

            Action[] assignCacheAndSetResults = new Action[]
            {
                (() => {cachedBrokerObjects.Catalogs = new FmaServiceObjects(null); AddObjectsToCache(CatalogsCache, tenantScope, cachedBrokerObjects.Catalogs);}),
                (() => {cachedBrokerObjects.DesktopGroups = new FmaServiceObjects(null); AddObjectsToCache(DesktopGroupsCache, tenantScope, cachedBrokerObjects.DesktopGroups);})
            };

            Action<FmaServiceObjects>[] fillCacheAndSetResults = new Action<FmaServiceObjects>[] 
            {
                (ids => {AddObjectsToCache(CatalogsCache, tenantScope, ids); cachedBrokerObjects.Catalogs = ids;}),
                (ids => {AddObjectsToCache(DesktopGroupsCache, tenantScope, ids); cachedBrokerObjects.DesktopGroups = ids;})
            };

            foreach (var controlGroup in Enum.GetValues(typeof(OperationType)).Cast<OperationType>())
            {
                // Controllers are handled after this loop, because their result is the full
                // controller list rather than a set of scoped UUIDs.
                if (controlGroup == OperationType.GetController)
                {
                    continue;
                }
                // This index selects the matching entry in scopeOperation, scopeType and each
                // action array. Those arrays follow the OperationType order, so reordering the
                // enum breaks them.
                var controlGroupInt = (int)controlGroup;
                //Enter loop only when "no scope is defined and no scope check is to be applied" OR "at least some scope-based check exists".
                //(The scope guid array can be [] - hence the asymmetry)

                if (fetchSucceeded ||
                    ((string.IsNullOrEmpty(tenantScope)) && scopeGuids[controlGroupInt] == null))
                {
                    // Reset for each operation so ids fetched for catalogs never leak into the
                    // desktop group result.
                    requestedIds = null;

                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceEntryExit("Delegated Admin Check: CheckPermission({0}) returns {1}",
                        scopeOperation[controlGroupInt],
                        TraceStringForGuidArray(scopeGuids[controlGroupInt]));

                    // An empty array (as opposed to null) means scopes exist but none apply to
                    // this user, which must yield no access.
                    var scopesIsZeroLength = scopeGuids[controlGroupInt] != null && scopeGuids[controlGroupInt].Length == 0;
                    if (scopesIsZeroLength)
                    {
                        StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("Delegated Admin Check: No scopes exist for the user and full access is not allowed.");
                    }

                    // Send to broker to get the objects only when some related scope is defined and scopes are not all defined. Otherwise send empty objects below.
                    if ((!string.IsNullOrEmpty(tenantScope) && !scopesIsZeroLength) || //if no scopes are defined at broker anywhere, no need to check with the broker for each scoped things
                        (scopeGuids[controlGroupInt] != null && scopeGuids[controlGroupInt].Length != 0))
                    {
                        String[] userSidsArray = null;

                        try
                        {
                            userSidsArray = GetCurrentUserGroupSids();
                            Dictionary<string, object>[] visibleObjects = null;

                            if (VirtualSiteManager.Initialized)
                            {
                                visibleObjects = ((VirtualSiteBrokerClient)((MonitorVirtualSiteContextBase)CallContext.LogicalGetData("VirtualSiteContext")).VirtualSiteBrokerClient).GetBrokerObjects(scopeType[controlGroupInt],
                                                                                                                                                                                       string.IsNullOrEmpty(tenantScope) ? null : new string[] { tenantScope },
                                                                                                                                                                                       "ScopeName",
                                                                                                                                                                                       new string[] { "UUID" }, true, 
                                                                                                                                                                                       userSidsArray);
                            }
                            else
                            {
                                visibleObjects = BrokerClient.GetBrokerObjects(scopeType[controlGroupInt],
                                                                               string.IsNullOrEmpty(tenantScope) ? null : new string[] { tenantScope },
                                                                               "ScopeName",
                                                                               new string[] { "UUID" }, true,
                                                                               userSidsArray);
                            }

                            if (visibleObjects != null)
                            {
                                visibleObjectsAction[controlGroupInt](visibleObjects);
                            }
                            else
                            {
                                setEmptyObjects[controlGroupInt]();
                            }
                        }
                        catch (TimeoutException)
                        {
                            fetchSucceeded = false;
                            StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("Delegated Admin Check: Unable to reach the broker due to timeout exception.");
                        }
                        catch (CommunicationException)
                        {
                            fetchSucceeded = false;
                            StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("Delegated Admin Check: Unable to reach the broker due to communication exception.");
                        }
                    }
                    // Send empty objects if no scope is defined for an operation or there is an exception while fetching the objects from the broker.
                    if (!fetchSucceeded || scopesIsZeroLength)
                    {
                        setEmptyObjects[controlGroupInt]();
                    }

                    //If the user isn't scope limited and the broker has no scoping defined - return everything from broker.
                    if (scopeGuids[controlGroupInt] == null && string.IsNullOrEmpty(tenantScope))
                    {
                        assignCacheAndSetResults[controlGroupInt]();
                    }
                    else if (fetchSucceeded)
                    {
                        // requestedIds is null only when the broker was not asked, for example
                        // with a tenant and an empty scope list. In that case null is cached, and
                        // the cache treats a null entry as a miss.
                        fillCacheAndSetResults[controlGroupInt](
                            requestedIds != null ? new FmaServiceObjects(requestedIds) : null);
                    }
                }
            }


            if (fetchSucceeded)
            {

                //Find what's allowed for Controllers

                var controllersObjects = scopeGuids[(int)OperationType.GetController];
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceEntryExit("Delegated Admin Check: CheckPermission({0}) returns {1}",
                    Constants.GetControllerOperationName,
                    TraceStringForGuidArray(controllersObjects));

                //It's possible that scopes are defined for controllers, however the user's groups
                //yield no applicable guids.
                if (controllersObjects == null || controllersObjects.Length != 0)
                {
                    //Ignore scopes and just get all the controllers (but bear in mind they may not be the right version)
                    try
                    {
                        List<BrokerController> allControllers;
                        if (VirtualSiteManager.Initialized)
                        {
                            allControllers = BrokerController.GetControllers(((VirtualSiteBrokerClient)((MonitorVirtualSiteContextBase)CallContext.LogicalGetData("VirtualSiteContext")).VirtualSiteBrokerClient));
                        }
                        else
                        {
                            allControllers = BrokerController.GetControllers(null);
                        }
                        // Controllers are cached under the bare user SID with no tenant suffix,
                        // unlike catalogs and desktop groups.
                        AddObjectsToCache(ControllerCache, allControllers);
                        cachedBrokerObjects.Controllers = allControllers;
                    }
                    catch (TimeoutException)
                    {
                        fetchSucceeded = false;
                        StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("Delegated Admin Check: Unable to reach the broker due to timeout exception.");
                    }
                    catch (CommunicationException)
                    {
                        fetchSucceeded = false;
                        StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("Delegated Admin Check: Unable to reach the broker due to communication exception.");
                    }
                }
            }

            return cachedBrokerObjects;
        }

        private string GetTenantScope()
        {
            // The tenant scope is null or empty outside the virtual site scenario, and then no "#"
            // suffix is added to cache keys.
            return (string)CallContext.LogicalGetData("TenantScope");
        }

        /// <summary>
        /// Returns null unless both catalog and desktop group entries are present and unexpired, so
        /// a partial cache forces a full refresh.
        /// </summary>
        private CachedBrokerObjects CheckCachedAccess(string tenantScope)
        {
            var catalogs = GetBrokerObjectsFromCache(CatalogsCache, tenantScope);
            var dgs = GetBrokerObjectsFromCache(DesktopGroupsCache, tenantScope);
            var controllers = GetControllerObjectsFromCache(ControllerCache);
            if (catalogs != null && dgs != null)
            {
                InfrastructureLog.TraceVerbose("UserObjects - Data fetched from cache.");
                return new CachedBrokerObjects() { Catalogs = catalogs, DesktopGroups = dgs, Controllers = controllers };
            }
            else
            {
                return null;  //nothing to return from cache
            }
        }

        /// <summary>
        /// Gets controllers by reading from the cache.
        /// </summary>
        /// <returns>Items from the cache.</returns>
        private List<BrokerController> GetControllerObjectsFromCache(ConcurrentDictionary<string, CachedItem> cache)
        {
            var objects = GetObjectsFromCache(cache, "");
            return objects == null ? null : objects.Item2;
        }


        private FmaServiceObjects GetBrokerObjectsFromCache(ConcurrentDictionary<string, CachedItem> cache, string tenantScope = "")
        {
            var objects = GetObjectsFromCache(cache, tenantScope);
            return objects == null ? null : objects.Item1;
        }

        /// <summary>
        /// Gets objects by reading from the cache.
        /// </summary>
        /// <returns>Items from the cache.</returns>
        private Tuple<FmaServiceObjects, List<BrokerController>> GetObjectsFromCache(ConcurrentDictionary<string, CachedItem> cache, string tenantScope = "")
        {
            Tuple<FmaServiceObjects, List<BrokerController>> objects = null;
            var user = GetUser();
            if (user != null)
            {
                CachedItem item = null;
                // The key is the user's SID, with "#" and the tenant scope appended when a tenant
                // is present, so one user's results differ per tenant.
                string key = user;
                if (!string.IsNullOrEmpty(tenantScope))
                {
                    key = user + "#" + tenantScope;
                }
                if (cache.TryGetValue(key, out item))
                {
                    var currentTime = DateTime.UtcNow;
                    // Entries stay valid up to and including time plus the period. For example,
                    // with a 5 minute period an item stored at 10:00:00 is served until 10:05:00
                    // and removed on the first read after that.
                    if ((item.Time + CacheExpirationPeriod) >= currentTime) //cache time doesn't expire
                    {
                        objects = Tuple.Create(item.Objects, item.Controllers);
                    }
                    else
                    {
                        StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("GetObjectsFromCache : Removing stale cache");
                        // Expired entries are only removed when read. Nothing else purges them.
                        cache.TryRemove(key, out item);
                    }
                }
            }
            return objects;
        }

        /// <summary>
        /// Gets the current user to use as cache key.
        /// </summary>
        /// <returns>User's SID as string.</returns>
        private static string GetUser()
        {
            // GetWindowsIdentity can return null, so this has no fallback for a non-Windows
            // principal.
            return GetWindowsIdentity().User.Value;
        }

        private bool CheckDissmissAlerts()
        {
            //Check whether to expose resolve actions on monitoring APIs based on dismiss alerts being scoped
            var isDismissAlertsEnabled = false;
            var scopeGuids = GetScopes(Constants.DismissAlertOperationName);
            // Dismissing alerts is allowed when scopes are not in use (null) or when at least one
            // scope applies. Only an empty array denies it.
            if (scopeGuids == null || scopeGuids.Count() != 0)
            {
                isDismissAlertsEnabled = true;
            }

            return isDismissAlertsEnabled;
        }

        /// <summary>
        /// Add given objects to cached objects.
        /// </summary>
        /// <param name="cache">The cache object to fill</param>
        /// <param name="fmaObjects">Objects to add to cache</param>
        private static void AddObjectsToCache(ConcurrentDictionary<string, CachedItem> cache, string tenantScope, FmaServiceObjects fmaObjects)
        {
            var user = GetUser();
            if (user != null)
            {
                string key = user;
                if (!string.IsNullOrEmpty(tenantScope))
                {
                    key = user + "#" + tenantScope;
                }
                // This overwrites any previous entry for the key and restarts its expiry time.
                cache[key] = new CachedItem(DateTime.UtcNow, fmaObjects); //overwrite with the latest contents that was retrieved.
            }
        }

        private static void AddObjectsToCache(ConcurrentDictionary<string, CachedItem> cache, List<BrokerController> controllers)
        {
            var user = GetUser();
            if (user != null)
            {
                //overwrite with the latest contents that was retrieved.
                //This can later filled in by other objects independently, so null out the
                //other parts
                //Manipulating the (time tagged) cache item in place for controllers seems needlessly
                //tricky, so we just overwrite and remove the use of the two others.
                cache[user] = new CachedItem(DateTime.UtcNow, controllers);
            }
        }

        /// <summary>
        /// Collects the user's SID plus every group SID that can be translated, and sends the full
        /// set to the broker when it resolves the visible objects.
        /// </summary>
        private static string[] GetCurrentUserGroupSids()
        {
            List<string> userSids = new List<string>();
            WindowsIdentity userIdentity = GetWindowsIdentity();

            if (userIdentity.User != null)
                userSids.Add(userIdentity.User.ToString());

            if (userIdentity.Groups != null)
            {
                // Groups that cannot be translated to a SecurityIdentifier are skipped rather than
                // causing a failure.
                userSids.AddRange(userIdentity.Groups.Where(group => group.IsValidTargetType(typeof(SecurityIdentifier))).
                    Select(group => (SecurityIdentifier)group.Translate(typeof(SecurityIdentifier))).
                    Select(groupSid => groupSid.ToString()));
            }

            return userSids.ToArray();
        }

        #endregion

        /// <summary>
        /// Returns trace string representation of a guid array
        /// </summary>
        private static string TraceStringForGuidArray(Guid[] guidArray)
        {
            if (guidArray == null)
            {
                return "null";
            }
            if (guidArray.Length == 0)
            {
                return "[]";
            }

            var str = new System.Text.StringBuilder("[");
            foreach (var guid in guidArray)
            {
                str.Append(guid.ToString());
                str.Append(',');
            }
            // Replaces the trailing comma with the closing bracket, for example giving "[a,b]"
            // rather than "[a,b,". This is only reached when the array is non-empty.
            str[str.Length - 1] = ']';
            return str.ToString();
        }

        /// <summary>
        /// With no virtual site, this instance owns one dictionary per CacheType, with Last giving
        /// the count. With a virtual site, _cache stays null and the cache properties read from the
        /// site context instead.
        /// </summary>
        UserObjects()
        {
            if (!VirtualSiteManager.Initialized)
            {
                //single-tenant scenario would route to this constructor
                _cache = new ConcurrentDictionary<string, CachedItem>[(int)CacheType.Last];
                for (int controlIndex = 0, limit = _cache.Length; controlIndex < limit; controlIndex++)
                {
                    _cache[controlIndex] = new ConcurrentDictionary<string, CachedItem>();
                }
            }
        }

        /// <summary>
        /// Both paths index the array by CacheType, so the per-site array must follow the same
        /// layout as _cache.
        /// </summary>
        ConcurrentDictionary<string, CachedItem> CatalogsCache
        {
            get
            {
                if (VirtualSiteManager.Initialized)
                {
                    return (((MonitorVirtualSiteContextBase)CallContext.LogicalGetData("VirtualSiteContext")).UserObjectsCache as ConcurrentDictionary<string, CachedItem>[])[(int)CacheType.CatalogsCache];
                }
                return _cache[(int)CacheType.CatalogsCache];
            }
        }
        ConcurrentDictionary<string, CachedItem> DesktopGroupsCache
        {
            get
            {
                if (VirtualSiteManager.Initialized)
                {
                    return (((MonitorVirtualSiteContextBase)CallContext.LogicalGetData("VirtualSiteContext")).UserObjectsCache as ConcurrentDictionary<string, CachedItem>[])[(int)CacheType.DesktopGroupsCache];
                }
                return _cache[(int)CacheType.DesktopGroupsCache];
            }
        }
        ConcurrentDictionary<string, CachedItem> ControllerCache
        {
            get
            {
                if (VirtualSiteManager.Initialized)
                {
                    return (((MonitorVirtualSiteContextBase)CallContext.LogicalGetData("VirtualSiteContext")).UserObjectsCache as ConcurrentDictionary<string, CachedItem>[])[(int)CacheType.ControllersCache];
                }
                return _cache[(int)CacheType.ControllersCache];
            }
        }

        public bool CatalogFullAccess { get; set; }
        public bool ControllerFullAccess { get; set; }
        public bool DesktopGroupFullAccess { get; set; }
        public bool DelegatedAdminChecked { get; set; }
        #endregion
    }

}
