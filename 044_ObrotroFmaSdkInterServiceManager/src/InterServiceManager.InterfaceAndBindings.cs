using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Obrotro.Fma.Sdk.InterServiceManager.ServiceDiscovery;
using Obrotro.Fma.Sdk.InterServiceManager.SharedTypes;
using Obrotro.Fma.Sdk.InterServiceManager.Types;
using Obrotro.Fma.Sdk.Utilities.Logging;

namespace Obrotro.Fma.Sdk.InterServiceManager
{
	/// <summary>
	/// Defines allowable bindings for services.
	/// </summary>
	public enum SdkBinding
	{
		/// <summary>
		/// netTcpBinding
		/// </summary>
		NetTcp,

		/// <summary>
		/// wsHttpBinding
		/// </summary>
		WSHttp,

		/// <summary>
		/// wsHttpBinding with transport only security
		/// </summary>
		SecureWSHttp,

		/// <summary>
		/// netNamedPipeBinding
		/// </summary>
		NetNamedPipe,

		/// <summary>
		/// NetPeerTcpBinding
		/// </summary>
		NetPeerTcp,

		/// <summary>
		/// msmqIntegrationBinding
		/// </summary>
		Msmq,

		/// <summary>
		/// basicHttpBinding
		/// </summary>
		BasicHttp,

		/// <summary>
		/// wsDualHttpBinding
		/// </summary>
		WSDualHttp,

		/// <summary>
		/// wsDualHttpBinding with transport only security
		/// </summary>
		SecureWSDualHttp
	}

	/// <summary>
	/// Defines common functionality for all inter service managers.
	/// </summary>
	public interface IInterServiceManager : IDisposable
	{
		#region IInterServiceManager public properties

		/// <summary>
		/// Gets the service group UID that this ISM instance is part of.
		/// </summary>
		Guid ServiceGroupUid { get; }

		/// <summary>
		/// Gets or sets the frequency at which services refresh their registration
		/// with Synchronous Configuration Service.
		/// </summary>
		TimeSpan RefreshPeriod { get; set; }

		/// <summary>
		/// Gets or sets the suspension duration of time-dependent data (in seconds).
		/// </summary>
		TimeSpan SuspensionDuration { get; set; }

		/// <summary>
		/// Gets the registered service instances.
		/// </summary>
		IEnumerable<ServiceInstance> RegisteredServiceInstances { get; }

		/// <summary>
		/// Gets the IP addresses of the local site.
		/// </summary>
		IEnumerable<IPAddress> SiteIPAddresses { get; }

		/// <summary>
		/// Gets the zones.
		/// </summary>
		IEnumerable<Zone> Zones { get; }

		/// <summary>
		/// Gets the primary zone UID.
		/// </summary>
		Guid PrimaryZoneUid { get; }

		/// <summary>
		/// Gets the local zone UID.
		/// </summary>
		Guid LocalZoneUid { get; }

		/// <summary>
		/// Gets the ISM logger.
		/// </summary>
		IFmaLog Logger { get; }

		/// <summary>
		/// Gets the function checking if this service is trusted.
		/// </summary>
		Func<bool> IsThisServiceTrusted { get; }

		/// <summary>
		/// Gets the service discovery.
		/// </summary>
		IServiceDiscovery ServiceDiscovery { get; }

		/// <summary>
		/// Gets the virtual site ID.  A Guid.Empty virtual site ID means this is a non-virtualized site and returns non-virtualized site service instances. A null virtual site ID means service virtualization is disabled and returns service instances from the call virtual site.
		/// </summary>
		Guid VirtualSiteId { get; }

		/// <summary>
		/// Gets the virtual site ID header.
		/// </summary>
		MessageHeader VirtualSiteIdHeader { get; }

		/// <summary>
		/// Gets the type of the ISM.
		/// </summary>
		/// <value>
		/// The type of the ISM.
		/// </value>
		InterServiceManagerType IsmType { get; }

		/// <summary>
		/// Service bindings provided by the ISM.
		/// </summary>
		SdkBinding SdkBinding { get; }

		/// <summary>
		/// Gets the edge servers registered with service discovery.
		/// </summary>
		/// <value>
		/// The edge servers.
		/// </value>
		IEnumerable<EdgeServer> EdgeServers { get; }

		/// <summary>
		/// Indicates whether the ism has been initialized.
		/// </summary>
		bool Initialized { get; }
		#endregion

		#region IInterServiceManager public methods

		/// <summary>
		/// Gets the zone UID for the specified controller SID.
		/// </summary>
		/// <param name="controllerSid">
		/// The controller SID.
		/// </param>
		/// <returns>
		/// Zone UID.  A value of Guid.Empty indicates that zoning is disabled.
		/// </returns>
		Guid GetZoneForController(string controllerSid);

		/// <summary>
		/// Gets the edge servers in specified zone.
		/// </summary>
		/// <param name="zoneUid">
		/// The zone UID.
		/// </param>
		/// <returns>
		/// Edge server instances in the specified zone.
		/// </returns>
		IEnumerable<EdgeServer> GetEdgeServersInZone(Guid zoneUid);

		/// <summary>
		/// Initializes the inter-service manager.
		/// </summary>
		/// <param name="serviceGroupUid">The service group UID.</param>
		/// <param name="serviceDiscovery">The service discovery object.</param>
		void Initialize(Guid serviceGroupUid, IServiceDiscovery serviceDiscovery);

		/// <summary>
		/// Resets the specified service discovery and re-registers the services in the current service group.
		/// </summary>
		/// <param name="serviceDiscovery">The service discovery.</param>
		/// <returns>An enumerable sequence of reset (virtual-site-less) serivce registrations.</returns>
		IEnumerable<ServiceInstance> Reset(IServiceDiscovery serviceDiscovery);

		/// <summary>
		/// Terminates the inter-service manager.
		/// </summary>
		void Terminate();

		/// <summary>
		/// Updates service lookup data.
		/// </summary>
		void RefreshCache();

		/// <summary>
		/// Gets the CS registrations.
		/// </summary>
		/// <returns>
		/// Enumerated collection of <see cref="ServiceInstance"/>.
		/// </returns>
		IEnumerable<ServiceInstance> RetrieveCsServiceInstances();

		/// <summary>
		/// Gets the IP addresses of the local site.
		/// </summary>
		IEnumerable<IPAddress> RetrieveSiteIPAddresses();

		/// <summary>
		/// Determines whether the specified service is trusted.
		/// </summary>
		/// <param name="callerSid">The caller SID.</param>
		/// <returns>
		/// <c>true</c> if the service is trusted; otherwise, <c>false</c>.
		/// </returns>
		bool IsServiceTrusted(string callerSid);

		/// <summary>
		/// Determines whether the specified service is a peer service.
		/// </summary>
		/// <param name="callerSid">The caller sid.</param>
		/// <returns>
		/// <c>true</c> if the specified service is peer service; otherwise, <c>false</c>.
		/// </returns>
		bool IsPeerServiceTrusted(string callerSid);

		/// <summary>
		/// Determines whether the specified service is inter service.
		/// </summary>
		/// <param name="callerSid">The caller sid.</param>
		/// <returns>
		/// <c>true</c> if the specified service is inter service; otherwise, <c>false</c>.
		/// </returns>
		bool IsInterServiceTrusted(string callerSid);

		/// <summary>
		/// Determines whether the local machine is registered with service discovery.
		/// </summary>
		bool IsThisMachineRegistered();

		/// <summary>
		/// Gets a WCF client channel factory for the specified service type.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="serviceTypeName">Type of the service.</param>
		/// <param name="interfaceType">Type of the interface.</param>
		/// <param name="minMajorVersion">The minimum major version.</param>
		/// <param name="maxMajorVersion">The maximum major version.</param>
		/// <returns></returns>
		WcfClientBase<T> GetClient<T>(string serviceTypeName, string interfaceType, int minMajorVersion, int maxMajorVersion) where T : class;

		/// <summary>
		/// Gets the service instance matching the specified criteria.
		/// </summary>
		/// <param name="serviceFamily">Service family.</param>
		IEnumerable<CachedServiceInstance> GetPeerServiceInstances(ServiceFamily serviceFamily);

		/// <summary>
		/// Gets the most preferred service instance.
		/// </summary>
		/// <param name="serviceFamily">Service family.</param>
		CachedServiceInstance GetPreferredServiceInstance(ServiceFamily serviceFamily);
		#endregion
	}
}
