/*
 * Sends monitor payloads to an event hub or to blob storage for one virtual site, and decides per
 * site whether analytics and ingestion features may send data. The static constructor puts default
 * interface mappings into UnityDependencies.Default, and two of them also into
 * Dependencies.Default, each only where no mapping exists yet, and then sets up logging. Every
 * send asks GetEventSenderInternal for a new sender. That method reads the site's customer
 * identifiers from configuration, gets event hub and blob clients from CasClientFactory, and
 * resolves ICasEventSender with those clients injected. Each feature check requires three
 * conditions together: a named feature flag, the SendDataEnabled setting and a cloud-side
 * data-sending check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.InterService;
using Unity;
using Unity.Injection;
using Unity.Resolution;
using Newtonsoft.Json.Linq;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Logic;
using Obrotro.WorkspaceAnalytics.Common;
using Obrotro.WorkspaceAnalytics.CasInterfaces;
using Obrotro.WorkspaceAnalytics.CasEventHubClient;
using Obrotro.WorkspaceAnalytics.CasConfigClient;
using Dependencies = Obrotro.WorkspaceAnalytics.Common.Dependencies;

namespace Obrotro.Monitor.Repository.Helpers
{
    /// <summary>
    /// This helper sends details to the CasEventHub.
    /// </summary>
    public static class CasEventSenderHelper
    {
        /// <summary>
        /// Initializes static members of the <see cref="CasEventSenderHelper" /> class.
        /// </summary>
        static CasEventSenderHelper()
        {
            // Each registration is guarded by IsRegistered, so a mapping already present in the
            // container is kept rather than replaced. The static constructor runs once, before the
            // first use of any member, so these defaults exist before any send or check resolves
            // them.
            if (!UnityDependencies.Default.IsRegistered<IWebRequestBase>())
            {
                // An InjectionConstructor with no arguments makes Unity build WebRequestBase
                // through its parameterless constructor instead of the constructor with the most
                // parameters.
                UnityDependencies.Default.RegisterType<IWebRequestBase, WebRequestBase>(new InjectionConstructor());
            }

            if (!UnityDependencies.Default.IsRegistered<IEventConfiguration>())
            {
                UnityDependencies.Default.RegisterType<IEventConfiguration, CasEventPayloadConfiguration>();
            }

            if (!UnityDependencies.Default.IsRegistered<IConfigStoreClient>())
            {
                UnityDependencies.Default.RegisterType<IConfigStoreClient, ConfigStoreClient>();
            }

            if (!UnityDependencies.Default.IsRegistered<ICasEventHubClient>())
            {
                UnityDependencies.Default.RegisterType<ICasEventHubClient, WorkspaceAnalytics.CasEventHubClient.CasEventHubClient>();
            }

            if (!UnityDependencies.Default.IsRegistered<ICasEventSender>())
            {
                UnityDependencies.Default.RegisterType<ICasEventSender, CasEventSender>();
            }

            if (!UnityDependencies.Default.IsRegistered<IMonitorFeatureCheck>())
            {
                UnityDependencies.Default.RegisterType<IMonitorFeatureCheck, MonitorFeatureCheck>();
            }

            if (!UnityDependencies.Default.IsRegistered<ICwcAuthHeaderGenerator>())
            {
                UnityDependencies.Default.RegisterType<ICwcAuthHeaderGenerator, CwcServiceKeyGenerator>();
            }

            if (!UnityDependencies.Default.IsRegistered<ICloudConfigurationFetcher>())
            {
                UnityDependencies.Default.RegisterType<ICloudConfigurationFetcher, DatabaseCloudConfigurationFetcher>();
            }

            if (!UnityDependencies.Default.IsRegistered<IServiceKeyConfigHandler>())
            {
                UnityDependencies.Default.RegisterType<IServiceKeyConfigHandler, CloudServiceConfig>();
            }

            // Note we are registering for the framework default unity as well, so that components using either
            // container can resolve these types.
            if (!Unity.UnityContainerExtensions.IsRegistered<ICloudConfigurationFetcher>(Dependencies.Default))
            {
                Unity.UnityContainerExtensions.RegisterType<ICloudConfigurationFetcher, DatabaseCloudConfigurationFetcher>(Dependencies.Default);
            }

            if (!Unity.UnityContainerExtensions.IsRegistered<IServiceKeyConfigHandler>(Dependencies.Default))
            {
                Unity.UnityContainerExtensions.RegisterType<IServiceKeyConfigHandler, CloudServiceConfig>(Dependencies.Default);
            }

            // AnalyticsServiceHelper backs SendDataEnabledCheckFromCloud, and MonitorFeatureCheck,
            // registered above, backs every feature check and the site version in
            // GetDefaultPayloadProperties.
            if (!UnityDependencies.Default.IsRegistered<IAnalyticsServiceHelper>())
            {
                UnityDependencies.Default.RegisterType<IAnalyticsServiceHelper, AnalyticsServiceHelper>();
            }

            if (!UnityDependencies.Default.IsRegistered<IServiceKeyGenerator>())
            {
                UnityDependencies.Default.RegisterType<IServiceKeyGenerator, ServiceKeyGenerator>();
            }

            // Logging is initialized last, once per static initialization, after all registrations
            // are in place.
            WasLoggerHelper.Initialize(new MonitorLogger());
        }

        /// <summary>
        /// Sends one entity through a newly built sender. Any exception from building the sender or
        /// from sending is logged with the customer id and swallowed, so the caller cannot tell
        /// that the send failed. GetCustomerId in the handler resolves configuration again, and an
        /// exception thrown there escapes the catch block.
        /// </summary>
        public static void SendToEventHub(MonitorVirtualSiteContextBase virtualSiteContext, MonitorEventPayloadType payloadType, EntityBase entity)
        {
            StaticLogHelper<DataProcessingLogSourceFactory>.TracePerformance("SendToEventHub payloadType = {0}", payloadType);
            try
            {
                var eventSender = GetEventSender(virtualSiteContext);
                eventSender.SendToEventHub(payloadType.ToString(), entity);
            }
            catch (Exception e)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to Send event for customerId :{0} payloadType :{1} exception: {2}", GetCustomerId(virtualSiteContext), payloadType, e);
            }
        }

        /// <summary>
        /// Batch form: the entity list and object type are passed unchanged to the sender. Like the
        /// single-entity form, it logs failures and does not rethrow.
        /// </summary>
        public static void SendToEventHub(MonitorVirtualSiteContextBase virtualSiteContext, MonitorEventPayloadType payloadType, IList<EntityBase> entities, MonitorEventObjectType ojbectType)
        {
            StaticLogHelper<DataProcessingLogSourceFactory>.TracePerformance("SendToEventHub Batch payloadType = {0} ojbectType = {1}", payloadType, ojbectType);
            try
            {
                var eventSender = GetEventSender(virtualSiteContext);
                eventSender.SendToEventHub(payloadType.ToString(), entities, ojbectType);
            }
            catch (Exception e)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to Send event for customerId :{0} payloadType :{1} exception: {2}", GetCustomerId(virtualSiteContext), payloadType, e);
            }
        }

        /// <summary>
        /// Unlike the entity and JSON overloads, this list overload rethrows after logging, so
        /// callers see the failure. The bare throw keeps the original stack trace.
        /// </summary>
        public static void SendToEventHub(MonitorVirtualSiteContextBase virtualSiteContext, MonitorEventPayloadType payloadType, IList<Object> payloadList)
        {
            StaticLogHelper<DataProcessingLogSourceFactory>.TracePerformance("SendToEventHub List payloadType = {0}", payloadType);
            try
            {
                var eventSender = GetEventSender(virtualSiteContext);
                eventSender.SendToEventHub(payloadType.ToString(), payloadList);
            }
            catch (Exception e)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to Send event for customerId :{0} payloadType :{1} exception: {2}", GetCustomerId(virtualSiteContext), payloadType, e);
                throw;
            }
        }

        /// <summary>
        /// JObject derives from JToken, so an argument whose static type is JObject binds here.
        /// Other tokens, such as arrays or values, or any argument typed as JToken, go to the next
        /// overload. Both overloads swallow errors.
        /// </summary>
        public static void SendToEventHub(MonitorVirtualSiteContextBase virtualSiteContext, MonitorEventPayloadType payloadType, JObject payload)
        {
            StaticLogHelper<DataProcessingLogSourceFactory>.TracePerformance("SendToEventHub JsonObject payloadType = {0}", payloadType);
            try
            {
                var eventSender = GetEventSender(virtualSiteContext);
                eventSender.SendToEventHub(payloadType.ToString(), payload);
            }
            catch (Exception e)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to Send event for customerId :{0} payloadType :{1} exception: {2}", GetCustomerId(virtualSiteContext), payloadType, e);
            }
        }

        /// <summary>
        /// Receives any JToken that is not statically a JObject. Failures are logged and swallowed,
        /// the same as the JObject form.
        /// </summary>
        public static void SendToEventHub(MonitorVirtualSiteContextBase virtualSiteContext, MonitorEventPayloadType payloadType, JToken payload)
        {
            StaticLogHelper<DataProcessingLogSourceFactory>.TracePerformance("SendToEventHub JsonToken payloadType = {0}", payloadType);
            try
            {
                var eventSender = GetEventSender(virtualSiteContext);
                eventSender.SendToEventHub(payloadType.ToString(), payload);
            }
            catch (Exception e)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to Send event for customerId :{0} payloadType :{1} exception: {2}", GetCustomerId(virtualSiteContext), payloadType, e);
            }
        }

        /// <summary>
        /// Gets the event sender.
        /// </summary>
        /// <param name="virtualSiteContext">The virtual site context.</param>
        /// <returns>An instance of event sender.</returns>
        public static ICasEventSender GetEventSender(MonitorVirtualSiteContextBase virtualSiteContext)
        {
            // With invalidateCache false, the factory is not asked to invalidate its cached
            // clients.
            return GetEventSenderInternal(virtualSiteContext, false);
        }

        public static ICasEventSender GetEventSender(MonitorVirtualSiteContextBase virtualSiteContext, bool invalidateCache)
        {
            return GetEventSenderInternal(virtualSiteContext, invalidateCache);
        }

        /// <summary>
        /// A new sender is built on every call. The fetcher is resolved fresh, and its
        /// VirtualSiteContext must be set before GetStringValue, because the values are read for
        /// that site.
        /// </summary>
        private static ICasEventSender GetEventSenderInternal(MonitorVirtualSiteContextBase virtualSiteContext, bool invalidateCache)
        {
            var cloudConfigurationFetcher = UnityDependencies.Default.Resolve<ICloudConfigurationFetcher>();
            cloudConfigurationFetcher.VirtualSiteContext = virtualSiteContext;
            // The customer info identifier is read with null passed as the second argument, and it
            // is handed to both client factories below.
            string customerInfoIdentifierId = cloudConfigurationFetcher.GetStringValue(ServiceConfigurationType.CustomerInfoIdentifierId, null);
            // GetCustomerId runs once for this client and again for the blob client, and each call
            // resolves another fetcher. The same invalidateCache flag goes to both factory calls,
            // so both caches are refreshed together or neither is.
            ICasEventHubClient eventHubClient = CasClientFactory.GetCasEventHubClient(GetCustomerId(virtualSiteContext), customerInfoIdentifierId, GetDefaultPayloadProperties(virtualSiteContext), invalidateCache, string.Empty);
            ICasBlobClient blobStorage = CasClientFactory.GetCasBlobClient(GetCustomerId(virtualSiteContext), customerInfoIdentifierId, invalidateCache, string.Empty);
            var configStore = UnityDependencies.Default.Resolve<IConfigStoreClient>();
            // ParameterOverride matches constructor parameters by name. The names configStore,
            // eventHub and blobClient must match the constructor parameters of the registered
            // ICasEventSender implementation, otherwise the overrides do not apply.
            var eventSender = UnityDependencies.Default.Resolve<ICasEventSender>(
                new ParameterOverride("configStore", configStore),
                new ParameterOverride("eventHub", eventHubClient),
                new ParameterOverride("blobClient", blobStorage));
            // The site context is assigned as a property after construction, so the sender is not
            // tied to a site until this line runs.
            eventSender.VirtualSiteContext = virtualSiteContext;

            return eventSender;
        }

        /// <summary>
        /// Gets the customer id.
        /// </summary>
        /// <param name="virtualSiteContext">The virtual site context.</param>
        /// <returns>Customer id</returns>
        public static string GetCustomerId(MonitorVirtualSiteContextBase virtualSiteContext)
        {
            // Reads CustomerId for the given site with null passed as the second argument. It
            // resolves a new fetcher on every call, and the send methods and feature checks call
            // it repeatedly.
            var cloudConfigurationFetcher = UnityDependencies.Default.Resolve<ICloudConfigurationFetcher>();
            cloudConfigurationFetcher.VirtualSiteContext = virtualSiteContext;
            return cloudConfigurationFetcher.GetStringValue(ServiceConfigurationType.CustomerId, null);
        }

        /// <summary>
        /// Gets a value indicating whether [monitor analytics enabled check].
        /// </summary>
        /// <param name="virtualSiteContext">The virtual site context.</param>
        /// <returns>Boolean value</returns>
        public static bool PerformanceAnalyticsFeatureCheck(MonitorVirtualSiteContextBase virtualSiteContext)
        {
            // The flag check receives the context cast with as, so a context that does not
            // implement IVirtualSiteFeatureCheck is passed as null.
            var monitorFeatureCheck = UnityDependencies.Default.Resolve<IMonitorFeatureCheck>();
            bool monitorAnalyticsEventFeatureEnabled = monitorFeatureCheck.FeatureEnabled(
                "performanceanalytics",
                virtualSiteContext as IVirtualSiteFeatureCheck,
                GetCustomerId(virtualSiteContext));

            // The && operator short-circuits. If the flag is off, neither configuration nor cloud
            // is queried, and the cloud check runs only when SendDataEnabled is true. Example:
            // flag true and SendDataEnabled "False" gives false without calling the analytics
            // service.
            bool isPerformanceAnalyticsEventEnabled = monitorAnalyticsEventFeatureEnabled && SendDataEnabledCheckFromConfiguration(virtualSiteContext) && SendDataEnabledCheckFromCloud(virtualSiteContext);

            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("PerformanceAnalytics Feature toggle {0}", isPerformanceAnalyticsEventEnabled);
            return isPerformanceAnalyticsEventEnabled;
        }

        /// <summary>
        /// Follows the same three-condition pattern as the performance check, with the flag name
        /// "infrastructureanalytics".
        /// </summary>
        public static bool InfrastructureAnalyticsFeatureCheck(MonitorVirtualSiteContextBase virtualSiteContext)
        {
            var monitorFeatureCheck = UnityDependencies.Default.Resolve<IMonitorFeatureCheck>();
            bool infraAnalyticsEventFeatureEnabled = monitorFeatureCheck.FeatureEnabled(
                "infrastructureanalytics",
                virtualSiteContext as IVirtualSiteFeatureCheck,
                GetCustomerId(virtualSiteContext));

            bool isInfraAnalyticsEventEnabled = infraAnalyticsEventFeatureEnabled && SendDataEnabledCheckFromConfiguration(virtualSiteContext) && SendDataEnabledCheckFromCloud(virtualSiteContext);

            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("InfrastructureAnalytics Feature toggle {0}", isInfraAnalyticsEventEnabled);
            return isInfraAnalyticsEventEnabled;
        }

        /// <summary>
        /// Follows the same pattern with the flag "uxvdapayloaddataingestion". The result is traced
        /// before it is returned.
        /// </summary>
        public static bool VdaDataIngestionFeatureCheck(MonitorVirtualSiteContextBase virtualSiteContext)
        {
            var monitorFeatureCheck = UnityDependencies.Default.Resolve<IMonitorFeatureCheck>();
            bool ingestionFeatureEnabled = monitorFeatureCheck.FeatureEnabled(
                "uxvdapayloaddataingestion",
                virtualSiteContext as IVirtualSiteFeatureCheck,
                GetCustomerId(virtualSiteContext));

            bool enableIngestion = ingestionFeatureEnabled && SendDataEnabledCheckFromConfiguration(virtualSiteContext) && SendDataEnabledCheckFromCloud(virtualSiteContext);

            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("VDA Payloads data ingestion Feature toggle {0}", enableIngestion);
            return enableIngestion;
        }

        /// <summary>
        /// Follows the same pattern with the flag "opdataingestion".
        /// </summary>
        public static bool OpDataIngestionFeatureCheck(MonitorVirtualSiteContextBase virtualSiteContext)
        {
            var monitorFeatureCheck = UnityDependencies.Default.Resolve<IMonitorFeatureCheck>();
            bool ingestionFeatureEnabled = monitorFeatureCheck.FeatureEnabled(
                "opdataingestion",
                virtualSiteContext as IVirtualSiteFeatureCheck,
                GetCustomerId(virtualSiteContext));

            bool enableIngestion = ingestionFeatureEnabled && SendDataEnabledCheckFromConfiguration(virtualSiteContext) && SendDataEnabledCheckFromCloud(virtualSiteContext);

            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Op Events data ingestion Feature toggle {0}", enableIngestion);
            return enableIngestion;
        }
        /// <summary>
        /// Follows the same pattern with the flag "appopdataingestion". It is a separate flag from
        /// the one in OpDataIngestionFeatureCheck.
        /// </summary>
        public static bool DataIngestionFeatureCheck(MonitorVirtualSiteContextBase virtualSiteContext)
        {
            var monitorFeatureCheck = UnityDependencies.Default.Resolve<IMonitorFeatureCheck>();
            bool ingestionFeatureEnabled = monitorFeatureCheck.FeatureEnabled(
                "appopdataingestion",
                virtualSiteContext as IVirtualSiteFeatureCheck,
                GetCustomerId(virtualSiteContext));

            bool enableIngestion = ingestionFeatureEnabled && SendDataEnabledCheckFromConfiguration(virtualSiteContext) && SendDataEnabledCheckFromCloud(virtualSiteContext);

            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Application specific Broker Op Events data ingestion Feature toggle {0}", enableIngestion);
            return enableIngestion;
        }

        /// <summary>
        /// The initial false is always overwritten by the parse below.
        /// </summary>
        public static bool SendDataEnabledCheckFromConfiguration(MonitorVirtualSiteContextBase virtualSiteContext)
        {
            bool enableSendData = false;
            var cloudConfigurationFetcher = UnityDependencies.Default.Resolve<ICloudConfigurationFetcher>();
            cloudConfigurationFetcher.VirtualSiteContext = virtualSiteContext;
            // Convert.ToBoolean(string, IFormatProvider) ignores the culture and accepts "True" or
            // "False" in any case, with surrounding spaces trimmed. A null string gives false. Any
            // other text, such as "1" or "yes", throws a FormatException, which this method does
            // not catch, so it reaches the calling feature check.
            enableSendData = Convert.ToBoolean(cloudConfigurationFetcher.GetStringValue(ServiceConfigurationType.SendDataEnabled,"false"), CultureInfo.CurrentCulture);
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Send Data Enabled Check {0}", enableSendData);
            return enableSendData;
        }

        /// <summary>
        /// Every exception from resolving or calling the analytics service is logged, using only
        /// its message, and turned into false. An unavailable service therefore disables the gated
        /// features instead of failing the caller.
        /// </summary>
        private static bool SendDataEnabledCheckFromCloud(MonitorVirtualSiteContextBase virtualSiteContext)
        {
            try
            {
                var analyticsServiceHelper = UnityDependencies.Default.Resolve<IAnalyticsServiceHelper>();
                return analyticsServiceHelper.IsDataSendingEnabled(virtualSiteContext);
            }
            catch (Exception ex)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("IsDataSendingEnabled failed with exception: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sends to BLOB storage.
        /// </summary>
        /// <param name="virtualSiteContext">The virtual site context.</param>
        /// <param name="payloadType">Type of the payload.</param>
        /// <param name="payloadList">The payload list.</param>
        /// <param name="notifyEventHub">if set to <c>true</c> [notify event hub].</param>
        public static void SendToBlobStorage(MonitorVirtualSiteContextBase virtualSiteContext, MonitorEventPayloadType payloadType, IList<object> payloadList, bool notifyEventHub)
        {
            // Passes notifyEventHub through to the sender unchanged. Like the list send, it logs
            // the customer id and rethrows, so callers must handle the failure.
            StaticLogHelper<DataProcessingLogSourceFactory>.TracePerformance("SendToBlobStorage List payloadType = {0}", payloadType);
            try
            {
                var eventSender = GetEventSender(virtualSiteContext);
                eventSender.SendToBlobStorage(payloadType.ToString(), payloadList, notifyEventHub);
            }
            catch (Exception e)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Send to BlobStorage for customerId :{0} payloadType :{1} exception: {2}", GetCustomerId(virtualSiteContext), payloadType, e);
                throw;
            }
        }

        /// <summary>
        /// Every event hub client is built with these properties. Only EventProductVersion varies,
        /// and it comes from the site version reported by IMonitorFeatureCheck. The other values,
        /// including a batch size of 10, are constants.
        /// </summary>
        private static PayloadProperties GetDefaultPayloadProperties(MonitorVirtualSiteContextBase virtualSiteContext)
        {
            string eventVersion = "2";
            // The context is cast with as, so a context that does not implement
            // IVirtualSiteFeatureCheck reaches GetSiteVersion as null.
            string siteVersion = UnityDependencies.Default.Resolve<IMonitorFeatureCheck>().GetSiteVersion(virtualSiteContext as IVirtualSiteFeatureCheck);
            string productEdition = "1.1";
            return new PayloadProperties()
            {
                EventVersion = eventVersion,
                EventProductVersion = siteVersion,
                ProductEdition = productEdition,
                EventProduct = "XenApp.Monitor",
                EventHubBatchSize = 10,
            };
        }
    }
}
