using System;
using System.Globalization;
using Obrotro.VirtApp.Studio.PowerShellManager;
using Microsoft.Win32;

namespace Obrotro.VirtApp.Vda.Common
{
	/// <summary>
	/// AppV features supported
	/// </summary>
	public static class AppVFeatureSupport
	{
		/// <summary>
		/// The feature key: HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\AppV\Features\
		/// </summary>
		public const string FeatureKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Obrotro\\AppV\\Features\\";

		/// <summary>
		/// Determines whether the given AppV feature is enabled in the registry
		/// </summary>
		/// <param name="appVFeature">enum of type AppVFeature indicating the feature</param>
		/// <returns>boolean indicating feature support</returns>
		public static bool IsFeatureEnabled(AppVFeature appVFeature)
		{
			var enabled = false;
			// The enum member name is used as the registry value name, so renaming a member
			// changes which value is read.
			var appVFeatureString = Enum.GetName(typeof(AppVFeature), appVFeature);
			Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Querying AppV feature support: {0}", appVFeatureString), "IsFeatureEnabled");
			// Returns null when the key or the value is absent, which leaves the feature disabled.
			var featureValue = Registry.GetValue(FeatureKey, appVFeatureString, null);

			if (featureValue != null)
			{
				// Only "true" or "false" in any casing parse. Any other text, such as "1", logs a
				// warning and leaves the result false.
				if (!bool.TryParse(featureValue.ToString(), out enabled))
				{
					Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The AppV feature value '{0}' is not valid", featureValue.ToString()), "IsFeatureEnabled");
				}
			}
			else
			{
				Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "AppV feature value not found: {0}", appVFeatureString), "IsFeatureEnabled");
			}

			Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "{0}={1}", appVFeatureString, enabled), "IsFeatureEnabled");
			return enabled;
		}
	}
}
