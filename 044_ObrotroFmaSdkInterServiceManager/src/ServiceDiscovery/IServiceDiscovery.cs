using System;
using System.Collections.Generic;
using Obrotro.Fma.Sdk.InterServiceManager.Types;
namespace Obrotro.Fma.Sdk.InterServiceManager.ServiceDiscovery
{
	/// <summary>
	/// Defines a common service discovery mechanism.
	/// </summary>
	public interface IServiceDiscovery : IDisposable
	{
		#region Public properties

		/// <summary>
		/// Gets the name of the service discovery implementation.
		/// </summary>
		string Name { get; }

		#endregion

		#region Public methods

		/// <summary>
		/// Gets the service instances matching the specified criteria.
		/// </summary>
		/// <param name="virtualSiteId">The virtual site id.</param>
		/// <param name="serviceType">Type of the service.</param>
		/// <param name="binding">The binding.</param>
		/// <param name="interfaceType">Type of the interface.</param>
		/// <param name="version">The version.</param>
		/// <returns>
		/// Collection of <see cref="ServiceInstance"/>.
		/// </returns>
		IEnumerable<ServiceInstance> GetServiceInstances(string virtualSiteId, string serviceType = null, string binding = null, string interfaceType = null, int? version = null);

		#endregion
	}
}
