namespace Obrotro.Fma.Sdk.ServiceCommon.ServiceDiscovery
{
    using System.Collections.Generic;
    using InterServiceManager.ServiceDiscovery;
    using Settings;
    using Utilities;

    /// <summary>
    /// Factory class for <see cref="IServiceDiscovery"/> types.
    /// </summary>
    public static class ServiceDiscoveryFactory
    {
        /// <summary>
        /// Gets the service discovery.
        /// </summary>
        /// <returns>The service directory.</returns>
        public static IServiceDiscovery GetServiceDiscovery()
        {
            // Both settings are read anew on each call; ServiceDiscoverySettings.Get caches into
            // ServiceSettings after its first non-empty read.
            return GetServiceDiscovery(ServiceDiscoverySettings.Get(), ObrotroCloudTrustSettings.Get());
        }

        /// <summary>
        /// Gets the service directory for the specified service directory type.
        /// </summary>
        /// <param name="settings">Service discovery settings.</param>
        /// <param name="obrotroCloudTrustSettings">The settings for ObrotroCloudTrust.</param>
        /// <returns>The service directory.</returns>
        public static IServiceDiscovery GetServiceDiscovery(IEnumerable<IServiceRegistrySettings> settings,
            ObrotroCloudTrustSettings obrotroCloudTrustSettings)
        {
            // Callers get null from this overload whatever settings are passed, so they must check
            // for null.
            return null;
        }
    }
}
