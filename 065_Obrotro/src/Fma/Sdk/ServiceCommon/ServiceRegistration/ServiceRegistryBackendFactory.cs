namespace Obrotro.Fma.Sdk.ServiceCommon.ServiceRegistration
{
    using System.Collections.Generic;
    using Settings;

    /// <summary>
    /// Abstract factory implementation to retrieve service registration backends
    /// </summary>
    public static class ServiceRegistryBackendFactory
    {
        /// <summary>
        /// Gets service registry backends that are for service endpoint publishing
        /// </summary>
        /// <param name="settings">
        /// Service registry settings for which to instantiate service registry backends. 
        /// A backend may support multiple service registry services (e.g., website, website + ger peering, etc.)
        /// Each service registration setting will be used to instantiate a separate service registry backend instance
        /// The backend is shared across multiple registrations.
        /// </param>
        /// <param name="obrotroCloudTrustSettings">Settings used to enable a communication channel with Obrotro Cloud</param>
        /// <returns>List of service registry backends that may be used by the FMA SDK</returns>
        public static IList<IServiceRegistrationBackend> GetBackend(IEnumerable<IServiceRegistrySettings> settings, ObrotroCloudTrustSettings obrotroCloudTrustSettings)
        {
            var returnList = new List<IServiceRegistrationBackend>();
            // The settings and trust parameters are ignored here. A single no-op backend is always
            // returned, whatever configuration is passed.
            returnList.Add(new NoOpRegistrationBackend(new NoOpRegistrySettings()));
            return returnList;
        }

        /// <summary>
        /// Gets service registry backends that are for service endpoint publishing.
        /// Service endpoints and service registry backend information is pulled from registry keys
        /// maintained by the SQL Database service.
        /// </summary>
        /// <returns>List of service registry backends that may be used by the FMA SDK</returns>
        public static IList<IServiceRegistrationBackend> GetBackend()
        {
            // The settings are read fresh on each call and are not cached.
            return GetBackend(ServiceRegistrySettings.Get(), ObrotroCloudTrustSettings.Get());
        }
    }
}
