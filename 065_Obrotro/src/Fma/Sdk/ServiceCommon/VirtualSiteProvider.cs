namespace Obrotro.Fma.Sdk.ServiceCommon
{
    using System;
    using System.Collections.Generic;
    
    using InterServiceManager;
    using Registry;

    /// <summary>
    /// Describes one hosted virtual site: its identity, database connection, service identity and
    /// per-site registry settings.
    /// </summary>
    public interface IVirtualSiteDescriptor
    {
        Guid VirtualSiteId { get; }

        string CustomerName { get; }

        string SiteDBConnectionString { get; }

        string ServiceKey { get; }

        string ServiceInstanceId { get; }

        string ServiceName { get; }

        string ETag { get; }

        Dictionary<string, string> DbEncryptionKeys { get; }

        IRegistrySettings Registry { get; }   
    }

    /// <summary>
    /// Starts a virtual site with the given inter-service manager and returns the context that Stop
    /// later takes to shut it down.
    /// </summary>
    public interface IVirtualSiteHost
    {
        VirtualSiteContext Start(IVirtualSiteDescriptor virtualSiteDescriptor, IInterServiceManager ism);

        void Stop(VirtualSiteContext virtualSiteContext);
    }
}

namespace Obrotro.Fma.Sdk.ServiceCommon.VirtualSiteProvider
{
    using System;
    using System.Collections.Generic;
    using Utilities.Service;
    
    /// <summary>
    /// This enum defines different types of IVirtualSiteProvider instances used for multi-tenant site support  
    /// </summary>
    public enum VirtualSiteProviderType
    {
        /// <summary>
        /// HKLM VirtualSiteProvider instance
        /// </summary>
        Hklm,

        /// <summary>
        /// VirtualSite Registry combined with HKLM registry info.
        /// To table/use this provider:
        ///  1) Set the VirtualSiteProvider=VirtualSiteRegistry in the HKLM registry key.
        ///  2) Make sure that the new /configuration section is added correctly.
        /// </summary>
        VirtualSiteRegistry,

        /// <summary>
        /// The member order defines the values (Hklm = 0 through EnvironmentVariables = 3).
        /// Inserting a member shifts the values after it, which matters if the numbers are stored.
        /// </summary>
        FallbackVirtualSiteProvider,

        /// <summary>
        /// Environment Variables VirtualSiteProvider instance
        /// </summary>
        EnvironmentVariables
    }
}

namespace Obrotro.Fma.Sdk.ServiceCommon
{
    using System;
    using System.Collections.Generic;
    using VirtualSiteProvider;

    /// <summary>
    /// Supplies the set of virtual sites this instance hosts and raises VirtualSitesChanged when
    /// that set changes.
    /// </summary>
    public interface IVirtualSiteProvider
    {
        /// <summary>
        /// Event created if:
        /// 1) When new sites are enrolled. 
        /// 2) When the FmaService is starting it might be started before 
        ///    VirtualSite registry is populated and the service registration fails to find the provided customer id. 
        ///    This event is used to handle the above post enrollment scenario post service startup.
        /// </summary>
        event EventHandler<VirtualSiteProviderEventArgs> VirtualSitesChanged;

        /// <summary>
        /// Gets a list of virtual site information that this FMA instance should be hosting
        /// </summary>
        IReadOnlyCollection<IVirtualSiteDescriptor> VirtualSites();

        /// <summary>
        /// Gets a list of virtual sites, based on the service family/instance passed. 
        /// Needed to get a specific services virtual site.
        /// </summary>
        IReadOnlyCollection<string> VirtualSiteIds(string svcName);
    }
}
