#pragma warning disable 1591
namespace Obrotro.Monitor.Logic
{
	
	
	/// <summary>
	/// EventLogSettings holds the names of the registry keys used to store
	/// event log message settings which override the log message settings included
	/// in the event log message manifest file.
	/// </summary>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("RegistrySettingsGenerator", "7.24.10000.0")]
	public sealed class EventLogSettings : Obrotro.Fma.Sdk.Registry.RegistrySettings, IEventLogSettings
	{
		
		/// <summary>
		/// Constructor
		/// </summary>
		public EventLogSettings() : 
				base("Software\\Obrotro\\XDservices\\Monitor\\EventLog", "Software\\Policies\\Obrotro\\XDservices\\Monitor\\EventLog", false)
		{
		}

        /// <summary>Gets the Registry property.
        /// </summary>
        public Fma.Sdk.Registry.IRegistryAccess GetRegistry()
        {
            return Registry;
        }
		
		/// <summary>Updates a particular setting
		/// <param name="keyName">Key name to update</param>
		/// <param name="value">Value to store.  If value can not be converted, old setting
		/// is left in place.</param></summary>
		/// <returns>true if setting was valid, else false</returns>
        public static bool ValidateAndSetSetting(string keyName, string value)
        {
            return false;
        }

		/// <summary>Validates if a particular setting is valid
		/// <param name="keyName">Key name to validate</param>
		/// <param name="value">Value to validate.</param>
		/// <param name="canonicalName">keyName in the canonical case</param></summary>
		/// <returns>true if setting was valid, else false</returns>
        public static bool IsValidSetting(string keyName, string value, out string canonicalName)
        {
			canonicalName = keyName;
			switch (keyName.ToUpperInvariant())
			{
			}
			return false;
        }
	}
}
namespace Obrotro.Monitor.Logic
{
	
	
	/// <summary>
	/// DBConnectionSettings holds the names of the registry keys for settings related to database connections
	/// </summary>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("RegistrySettingsGenerator", "7.24.10000.0")]
	public sealed class DBConnectionSettings : Obrotro.Fma.Sdk.Registry.RegistrySettings, IDBConnectionSettings, Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets.IRegistry, Obrotro.Fma.Sdk.Registry.IRegistrySettings, Obrotro.Fma.Sdk.ServiceCommon.IVirtualSiteDBConnectionSettings
	{
		
		/// <summary>
		/// Constructor
		/// </summary>
		public DBConnectionSettings() : 
				base("Software\\Obrotro\\XDservices\\Monitor\\DataStore\\Connections", "Software\\Policies\\Obrotro\\XDservices\\Monitor\\DataStore\\Connections", false)
		{
		}
		
		/// <summary>Updates a particular setting
		/// <param name="keyName">Key name to update</param>
		/// <param name="value">Value to store.  If value can not be converted, old setting
		/// is left in place.</param></summary>
		/// <returns>true if setting was valid, else false</returns>
        public static bool ValidateAndSetSetting(string keyName, string value)
        {
            return false;
        }

		/// <summary>Validates if a particular setting is valid
		/// <param name="keyName">Key name to validate</param>
		/// <param name="value">Value to validate.</param>
		/// <param name="canonicalName">keyName in the canonical case</param></summary>
		/// <returns>true if setting was valid, else false</returns>
        public static bool IsValidSetting(string keyName, string value, out string canonicalName)
        {
			canonicalName = keyName;
			switch (keyName.ToUpperInvariant())
			{
			}
			return false;
        }
	}
}
namespace Obrotro.Monitor.Logic
{
	
	
	/// <summary>
	/// SecretRegistrySettings holds the names of the registry keys used to store
	/// various security values for the service.
	/// </summary>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("RegistrySettingsGenerator", "7.24.10000.0")]
	public sealed class SecretRegistrySettings : Obrotro.Fma.Sdk.Registry.RegistrySettings, ISecretRegistrySettings, Obrotro.Fma.Sdk.ServiceCore.KeySharing.IRegistry, Obrotro.Fma.Sdk.Registry.IRegistrySettings
	{
		
		/// <summary>
		/// Constructor
		/// </summary>
		public SecretRegistrySettings() : 
				base("Software\\Obrotro\\XDservices\\Monitor\\Encryption", "", true)
		{
		}
		
		/// <summary>Updates a particular setting
		/// <param name="keyName">Key name to update</param>
		/// <param name="value">Value to store.  If value can not be converted, old setting
		/// is left in place.</param></summary>
		/// <returns>true if setting was valid, else false</returns>
        public static bool ValidateAndSetSetting(string keyName, string value)
        {
            return false;
        }

		/// <summary>Validates if a particular setting is valid
		/// <param name="keyName">Key name to validate</param>
		/// <param name="value">Value to validate.</param>
		/// <param name="canonicalName">keyName in the canonical case</param></summary>
		/// <returns>true if setting was valid, else false</returns>
        public static bool IsValidSetting(string keyName, string value, out string canonicalName)
        {
			canonicalName = keyName;
			switch (keyName.ToUpperInvariant())
			{
			}
			return false;
        }
	}
}

namespace Obrotro.Monitor.Logic
{
	
	
	/// <summary>
	/// MonitorSettings holds the names of the registry keys used to store
	/// various initialization settings for the service.
	/// </summary>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("RegistrySettingsGenerator", "7.24.10000.0")]
	public sealed class MonitorSettings : Obrotro.Fma.Sdk.Registry.RegistrySettings, IMonitorSettings, Obrotro.Fma.Sdk.ServiceCore.IRegistry, Obrotro.Fma.Sdk.Registry.IRegistrySettings
	{
		
		/// <summary>
		/// Constructor
		/// </summary>
		public MonitorSettings() : 
				base("Software\\Obrotro\\XDservices\\Monitor", "Software\\Policies\\Obrotro\\XDservices\\Monitor", false)
		{
		}
		/// <summary>
		/// Gets the value of StartupRetryPeriodLimitMs.
		/// </summary>
        public int StartupRetryPeriodLimitMs
        {
            get { return GetInt("StartupRetryPeriodLimitMs", 600000, null, null); }
        }
		/// <summary>
		/// Gets the value of StartupRetryPeriodStartMaxMs.
		/// </summary>
        public int StartupRetryPeriodStartMaxMs
        {
            get { return GetInt("StartupRetryPeriodStartMaxMs", 10000, null, null); }
        }
		
		/// <summary>Updates a particular setting
		/// <param name="keyName">Key name to update</param>
		/// <param name="value">Value to store.  If value can not be converted, old setting
		/// is left in place.</param></summary>
		/// <returns>true if setting was valid, else false</returns>
        public static bool ValidateAndSetSetting(string keyName, string value)
        {
            return false;
        }

		/// <summary>Validates if a particular setting is valid
		/// <param name="keyName">Key name to validate</param>
		/// <param name="value">Value to validate.</param>
		/// <param name="canonicalName">keyName in the canonical case</param></summary>
		/// <returns>true if setting was valid, else false</returns>
        public static bool IsValidSetting(string keyName, string value, out string canonicalName)
        {
			canonicalName = keyName;
			switch (keyName.ToUpperInvariant())
			{
			}
			return false;
        }
	}
}
#pragma warning restore 1591
