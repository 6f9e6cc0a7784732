namespace Obrotro.Fma.Sdk.ServiceCommon
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Interface for all microservice info providers for general housekeeping tasks for each microservice.
    /// </summary>
    public interface IServiceInfo
    {
        /// <summary>
        /// Gets Service name. This is for internal use/reference.
        /// Also used in the registry for service configuration 'Services\SiteServices\...'
        /// </summary>
        string WindowsServiceName { get; }

        /// <summary>
        /// Gets Service display name.
        /// </summary>
        string ServiceDisplayName { get; }

        /// <summary>
        /// Gets a Key/Value pair, where key is a type defining service endpoint, and value is path to the service.
        /// For example, type ISiteConfigurationService is used by MonitorService to call Configuration Service.
        /// Throws exceptions if Endpoints is not found for perticular type.
        /// </summary>
        Dictionary<Type, string> Endpoints { get; }

        /// <summary>
        /// Gets the base /configuration key value.
        /// </summary>
        string RootOfRegistryConfiguration { get; }

        /// <summary>
        /// Gets the previous executable names. This is used to stop any process etc.
        /// </summary>
        IEnumerable<string> PreviousExeNames { get; }
        
        /// <summary>
        /// Gets the firewall exclusion.
        /// </summary>
        string FirewallExclusionName { get; }
    }
}
