/*
 * Decides, per virtual site, whether monitoring data may be sent to the analytics service, and
 * posts a Disconnected state to that service when configuration is deleted. IsDataSendingEnabled
 * answers from a one-day cache and, on a miss, calls CheckServiceStatus. That method reads the
 * endpoint and customer id through ICloudConfigurationFetcher, builds a key with
 * IServiceKeyGenerator and issues a GET through IWebRequestBase. A second, five-day cache keeps
 * the last fetched answer as a fallback for failed calls. The static constructor registers default
 * implementations of those three collaborators in UnityDependencies.Default before any method
 * resolves them.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Runtime.Caching;
using System.Threading.Tasks;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Model;
using Obrotro.WorkspaceAnalytics.Common;
using Unity;
using Unity.Injection;
using Unity.Resolution;
using Newtonsoft.Json;

namespace Obrotro.Monitor.Repository.Helpers
{
    public class AnalyticsServiceHelper : IAnalyticsServiceHelper
    {
        /// <summary>
        /// Primary cache, static and so shared by every instance: maps a site key to the current
        /// answer for one day.
        /// </summary>
        static MemoryCache _serviceStatusCache;
        /// <summary>
        /// Fallback cache holding the last fetched answer for five days; it is read only when a
        /// refresh throws something other than a configuration error.
        /// </summary>
        static MemoryCache _secondaryCache;

        /// <summary>
        /// Each registration is skipped when the type is already registered, so implementations
        /// registered earlier in the container win over these defaults.
        /// </summary>
        static AnalyticsServiceHelper()
        {
            _serviceStatusCache = new MemoryCache("EnableDataSendingToEventHubValue");
            _secondaryCache = new MemoryCache("DefaultDataSending"); 

            if(!UnityDependencies.Default.IsRegistered<ICloudConfigurationFetcher>())
            {
                UnityDependencies.Default.RegisterType<ICloudConfigurationFetcher, DatabaseCloudConfigurationFetcher>();
            }

            if (!UnityDependencies.Default.IsRegistered<IServiceKeyGenerator>())
            {
                UnityDependencies.Default.RegisterType<IServiceKeyGenerator, ServiceKeyGenerator>();
            }

            if (!UnityDependencies.Default.IsRegistered<IWebRequestBase>())
            {
                // The empty InjectionConstructor makes Unity build WebRequestBase with its
                // parameterless constructor.
                UnityDependencies.Default.RegisterType<IWebRequestBase, WebRequestBase>(new InjectionConstructor());
            }
			
        }
        public bool IsDataSendingEnabled(MonitorVirtualSiteContextBase virtualSiteContext)
        {
            // Every call without a site context uses this one key, so all such calls share one
            // cached answer.
            string key = "TenantID";

            if (virtualSiteContext != null)
            {
                key = virtualSiteContext.VirtualSiteId.ToString();
            }
            
            if (_serviceStatusCache.Contains(key))
            {
                return (bool)_serviceStatusCache.Get(key);
            }
            else
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Could not find service state in cache. Contacting API.");
                try
                {
                    ServiceState state = CheckServiceStatus(virtualSiteContext);
                    // The fallback uses Set so a newer answer replaces an older one, while Add on
                    // the primary cache leaves an entry that already exists untouched.
                    _secondaryCache.Set(key, state.SendDataEnabled, DateTimeOffset.UtcNow.AddDays(5));
                       
                    _serviceStatusCache.Add(key, state.SendDataEnabled, DateTimeOffset.UtcNow.AddDays(1));
                    return state.SendDataEnabled;
                }
                catch (ConfigurationErrorsException ex)
                {
                    StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Error occured while decrypting the key to fetch service state . Message :{0}", ex.Message);
                    return false;
                }
                catch (Exception ex)
                {
                    StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Exception occured in Checking the service state. Message :{0} ", ex.Message);
                    bool secondaryState = false;

                    if (_secondaryCache.Contains(key))
                    {
                        secondaryState = (bool)_secondaryCache.Get(key);
                    }

                    _serviceStatusCache.Add(key, secondaryState, DateTimeOffset.UtcNow.AddDays(1));
                    // The fallback is reset to false after use. Example: a fetch returns true,
                    // then a failed refresh returns true for a day, and a second failed refresh a
                    // day later returns false.
                    _secondaryCache.Set(key, false, DateTimeOffset.UtcNow.AddDays(5));

                    return secondaryState;
                }
            }
        }

        /// <summary>
        /// Reads the same settings as CheckServiceStatus and then posts the state. Unlike that
        /// method, a missing endpoint or customer id only logs and returns, while an empty key
        /// still throws.
        /// </summary>
        public void SendConfigDeletionState(MonitorVirtualSiteContextBase virtualSiteContext)
        {
            StaticLogHelper<ApiLogSourceFactory>.TraceMsg(">> SendConfigDeletionState called..");
            ICloudConfigurationFetcher fetcher = UnityDependencies.Default.Resolve<ICloudConfigurationFetcher>();
            fetcher.VirtualSiteContext = virtualSiteContext;

            string serviceEndpoint = fetcher.GetStringValue(ServiceConfigurationType.ServiceStateEndPoint, null);
            string customerId = fetcher.GetStringValue(ServiceConfigurationType.CustomerId, null);
            string instanceId= fetcher.GetStringValue(ServiceConfigurationType.InstanceId, null);

            if (serviceEndpoint == null || customerId == null)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Service is not properly configured. ServiceState Endpoint : {0}, CustomerId :{1}", serviceEndpoint, customerId);
                return;
            }

            IServiceKeyGenerator keyGenerator = UnityDependencies.Default.Resolve<IServiceKeyGenerator>();
            // The endpoint is a template whose "{}" is replaced by the customer id, e.g. "a/{}/b"
            // with customer "c1" gives "a/c1/b". The resulting target is also the input to the key
            // generator.
            string target = serviceEndpoint.Replace("{}", customerId);
            string serviceKey = keyGenerator.GenerateServiceKey(target, virtualSiteContext);
            // Supplies the site id and name below; the as cast yields null when the context does
            // not implement IVirtualSiteFeatureCheck.
            IVirtualSiteFeatureCheck casFeatureCheck = virtualSiteContext as IVirtualSiteFeatureCheck;
            
            if (string.IsNullOrEmpty(serviceKey))
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Error occured in computing the service key. The Service Key is null or empty");
                throw new InvalidOperationException();
            }
            
            DisconnectStatePostBody request = new DisconnectStatePostBody()
            {
                SiteId = FeatureCheck.GetSiteId(casFeatureCheck).ToString(),
                SiteName = FeatureCheck.GetSiteName(casFeatureCheck),
                InstanceId = instanceId,
                State = "Disconnected"
            };

            // The body is built and serialized before the task starts, so the background work only
            // sends a ready string.
            string requestMessage = JsonConvert.SerializeObject(request);

            // The POST runs on a thread-pool task that is not awaited. The method returns before
            // the request completes, and the response status is only logged.
            Task.Run(() => 
            {
                StaticLogHelper<ApiLogSourceFactory>.TraceMsg<string>(">> Sending disconnect state asynchronously to : {0}", target);

                // ServicePointManager is static, so this sets the protocol for the whole process,
                // not just this request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                IWebRequestBase webRequest = UnityDependencies.Default.Resolve<IWebRequestBase>();
                webRequest.CreateRequest(HttpMethod.Post, target);
                webRequest.AddHeader("Authorization", "CWSAuth service=" + serviceKey);
                webRequest.AddContent(requestMessage);
                HttpStatusCode status = webRequest.GetResponseStatus();
                StaticLogHelper<ApiLogSourceFactory>.TraceMsg<HttpStatusCode>("<< Status of posting service state : {0}", status);
            });
            StaticLogHelper<ApiLogSourceFactory>.TraceMsg("<< SendConfigDeletionState exiting");
        }

        /// <summary>
        /// Throws InvalidOperationException when the endpoint or customer id is not configured, or
        /// when the generated key is null or empty. IsDataSendingEnabled depends on that exception
        /// to reach its fallback.
        /// </summary>
        public static ServiceState CheckServiceStatus(MonitorVirtualSiteContextBase virtualSiteContext )
        {
            ICloudConfigurationFetcher fetcher = UnityDependencies.Default.Resolve<ICloudConfigurationFetcher>();
            fetcher.VirtualSiteContext = virtualSiteContext;

            string serviceEndpoint = fetcher.GetStringValue(ServiceConfigurationType.ServiceStateEndPoint, null);
            string customerId = fetcher.GetStringValue(ServiceConfigurationType.CustomerId, null);

            if (serviceEndpoint == null || customerId == null)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Service is not properly configured. ServiceState Endpoint : {0}, CustomerId :{1}", serviceEndpoint, customerId);
                throw new InvalidOperationException();
            }

            IServiceKeyGenerator keyGenerator = UnityDependencies.Default.Resolve<IServiceKeyGenerator>();
            string target = serviceEndpoint.Replace("{}", customerId);
            string serviceKey = keyGenerator.GenerateServiceKey(target, virtualSiteContext);
            if (string.IsNullOrEmpty(serviceKey))
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Error occured in computing the service key. The Service Key is null of empty ");
                throw new InvalidOperationException();
            }
            
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string auth = "CWSAuth service=" + serviceKey;

            IWebRequestBase webRequest = UnityDependencies.Default.Resolve<IWebRequestBase>();
            webRequest.CreateRequest(HttpMethod.Get, target);
            webRequest.AddHeader("Authorization", auth);

            // The lambda turns the response text into ServiceState with Json.NET, using the JSON
            // names declared on that class.
            ServiceState serviceState = webRequest.GetResponse<ServiceState>(response =>
            {
                return JsonConvert.DeserializeObject<ServiceState>(response);
            }, 2,10);
            
            return serviceState;
        }

    }
}
