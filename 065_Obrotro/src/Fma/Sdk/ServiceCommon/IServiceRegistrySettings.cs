namespace Obrotro.Fma.Sdk.ServiceCommon
{
    using System;

    /// <summary>
    /// Encapsulates the public API for an object that stores service registry settings
    /// used to publish FMA services.
    /// </summary>
    public interface IServiceRegistrySettings
    {
        /// <summary>
        /// Gets a value indicating whether or not this service registry settings object has been configured and that it may be used to publish FMA services
        /// </summary>
        bool Enabled { get; }
        
        /// <summary>
        /// Gets the service registry Uri
        /// </summary>
        Uri Uri { get; }
        
        /// <summary>
        /// Gets the service registry store name. This is typically the database catalog name.
        /// </summary>
        string StoreName { get; }
        
        /// <summary>
        /// Gets the time to live for new service registrations. During heatbeats registrations will be renewed automatically. 
        /// </summary>
        /// <remarks>For on-premises service registries this TTL is typically infinite</remarks>
        int TtlInMinutes { get; }
        
        /// <summary>
        /// Gets the service registry friendly name
        /// </summary>
        string Name { get; }
    }
}
