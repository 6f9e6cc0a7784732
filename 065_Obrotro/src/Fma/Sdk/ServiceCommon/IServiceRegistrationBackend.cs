namespace Obrotro.Fma.Sdk.ServiceCommon
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using InterServiceManager.Types;
    using ServiceRegistration;
    
    /// <summary>
    /// Encapsulates the public API for an FMA service registry backend.
    /// A service registry backend integration supports a contract-based
    /// interaction with the FMA SDK 'ServiceRegistration' module.
    /// </summary>
    public interface IServiceRegistrationBackend : IDisposable
    {
        /// <summary>
        /// Gets the friendly name of this service backend
        /// </summary>
        string Name { get; }
        
        /// <summary>
        /// Gets backend specific settings that are used to publish FMA service endpoints with a service registry
        /// </summary>
        IServiceRegistrySettings Settings { get; }

        /// <summary>
        /// Registers a list of FMA service node service endpoints with a service registry backend implementation
        /// </summary>
        /// <param name="virtualSiteIds">
        /// Virtual site ids for which a service endpoint exists.
        /// Virtual site ids without an associated service endpoint will be ignored.
        /// </param>
        /// <param name="serviceInstances">
        /// Service endpoints to be registered with unique combinations of virtual site ids and service address.
        /// Service instances without an associated virtual site id will be ignored.
        /// </param>
        /// <returns>A list of RegistrationResult records with the status of the operation</returns>
        IList<RegistrationResult> Register(IEnumerable<string> virtualSiteIds, IEnumerable<ServiceInstance> serviceInstances);
        
        /// <summary>
        /// De-registers a list of services from a service registry backend implementation.
        /// If no RegistrationResult objects are supplied as a parameter, all previously
        /// registered service endpoints will be de-registered.
        /// </summary>
        /// <param name="registrationResults">List of registration results to use for de-registration</param>
        /// <returns>A list of DeRegistrationResult records with the status of the de-registration operation</returns>
        IList<DeRegistrationResult> DeRegister(IEnumerable<RegistrationResult> registrationResults);
        
        /// <summary>
        /// Sends a heartbeat event to a service registry backend to renew the TTL of service endpoints
        /// that have previously been registered
        /// </summary>
        /// <param name="registrationResults">Registration results returned from a previous Register call</param>
        /// <returns>A list of RenewalResult records with the status of the renewal operation</returns>
        IList<RenewalResult> SendHeartBeat(IEnumerable<RegistrationResult> registrationResults);
    }
}
