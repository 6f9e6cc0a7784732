using System.ServiceModel;
using Obrotro.Fma.Sdk.InterServiceManager.SharedTypes;

namespace Obrotro.Fma.Sdk.InterServiceManager.Types
{
	/// <summary>
	/// Constants used with Synchronous Configuration Service.
	/// </summary>
	public static class ConfigurationServiceApiConstants
	{
		#region ConfigurationServiceApiConstants public fields

		/// <summary>
		/// Configuration service major version.
		/// </summary>
		public const int MajorVersion = 2;

		/// <summary>
		/// Configuration service type name.
		/// </summary>
		public const string ServiceTypeName = "Config";

		/// <summary>
		/// SDK service type
		/// </summary>
		public const string SdkServiceType = "SDK";

		/// <summary>
		/// Inter service type
		/// </summary>
		public const string InterServiceType = "InterService";

		/// <summary>
		/// Service peer service type
		/// </summary>
		public const string PeerServiceType = "Peer";

		/// <summary>
		/// Environment test service type
		/// </summary>
		public const string EnvironmentTestServiceType = "EnvironmentTest";

		/// <summary>
		/// Command queue service type
		/// </summary>
		public const string CommandQueueServiceType = "Command";

		/// <summary>
		/// Open data service type
		/// </summary>
		public const string OpenDataServiceType = "OData";

		/// <summary>
		/// Feature Checks service type
		/// </summary>
		public const string FeatureChecksServiceType = "FeatureChecks";

		/// <summary>
		/// OpenData SDK service type
		/// </summary>
		public const string OpenDataSdkServiceType = "ODataSDK";

		/// <summary>
		/// FMAAdministration query service type
		/// </summary>
		public const string FMAAdministrationQueryServiceType = "FMAAdministrationQuery";

        /// <summary>
        /// Rest API
        /// </summary>
        public const string RestApiType = "RestApi";

        #endregion
    }

	/// <summary>
	/// CS service contract.
	/// </summary>
	[ServiceContract]
	public interface IConfigurationServiceApi
	{
		#region IConfigurationServiceApi public methods

		/// <summary>
		/// Gets the registered service connections.
		/// </summary>
		/// <param name="serviceGroupName">Name of the service group.</param>
		/// <param name="serviceType">Type of the service.</param>
		/// <param name="binding">The binding.</param>
		/// <param name="interfaceType">Type of the interface.</param>
		/// <param name="version">The version.</param>
		/// <returns>Collection of Service Instances.</returns>
		[OperationContract]
		ServiceInstance[] GetRegisteredServiceConnections(string serviceGroupName, string serviceType, string binding, string interfaceType, int? version);

		/// <summary>
		/// Gets the UID of current service group.
		/// </summary>
		[OperationContract]
		System.Guid GetServiceGroupUid();

		/// <summary>
		/// Returns SIDs of all service accounts.
		/// </summary>
		[OperationContract]
		string[] GetInterServiceAccountSids();

		/// <summary>
		/// Returns SIDs of all peer service accounts.
		/// </summary>
		[OperationContract]
		string[] GetPeerServiceAccountSids();

		/// <summary>
		/// Returns the zones.
		/// </summary>
		[OperationContract]
		Zone[] GetZones();

		/// <summary>
		/// Returns the edge server registrations.
		/// </summary>
		[OperationContract]
		EdgeServer[] GetEdgeServers();

		#endregion
	}
}
