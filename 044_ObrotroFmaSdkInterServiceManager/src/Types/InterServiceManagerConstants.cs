namespace Obrotro.Fma.Sdk.InterServiceManager.Types
{
	/// <summary>
	/// Inter service manager constants.
	/// </summary>
	public static class InterServiceManagerConstants
	{
		/// <summary>
		/// Config value name for ISM type.
		/// </summary>
		public const string IsmType = "IsmType";
	}

	/// <summary>
	/// Defines the ISM implementation types.
	/// </summary>
	public enum InterServiceManagerType
	{
		/// <summary>
		/// Indicates legacy ISM
		/// </summary>		
		IsmLegacy = 0,

		/// <summary>
		/// Indicates CloudTrust ISM
		/// </summary>
		IsmCloudTrust = 1,

		/// <summary>
		/// No ISM type configured
		/// </summary>
		None = 2,

		/// <summary>
		/// ISM over WCF net.tcp
		/// </summary>
		WcfNetTcp = 3,

		/// <summary>
		/// The ISM of the Configuration Service itself
		/// </summary>
		ConfigService = 4
	}
}
