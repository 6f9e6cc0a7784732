using System;
using System.Configuration;
using System.Linq;

namespace Obrotro.Console.Common
{
    /// <summary>
    /// Each reader returns the supplied default when the key is absent or its value cannot be
    /// converted.
    /// </summary>
    public static class ConfigurationExtensions
    {
        #region Public Methods

        /// <summary>
        /// Returns the value of an application setting
        /// </summary>
        /// <param name="appConfig">App configuration</param>
        /// <param name="key">Key for the app setting</param>
        /// <param name="defaultValue">Default value in case the app setting doesn't exist</param>
        /// <returns>The value of the setting, or defaultValue if the setting doesn't exist</returns>
        public static string GetAppSetting(this Configuration appConfig, string key, string defaultValue)
        {
            // Keys are matched by ordinal comparison, so case matters, and the first match wins. A
            // present but empty value returns "" rather than the default.
            KeyValueConfigurationElement setting = appConfig.AppSettings.Settings.OfType<KeyValueConfigurationElement>().
                FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.Ordinal));

            return setting == null ? defaultValue : setting.Value;
        }

        /// <summary>
        /// Returns the value of an application setting converted to a boolean
        /// </summary>
        /// <param name="appConfig">App configuration</param>
        /// <param name="key">Key for the app setting</param>
        /// <param name="defaultValue">Default value in case the app setting doesn't exist</param>
        /// <returns>The boolean value of the setting, or defaultValue if the setting doesn't exist</returns>
        public static bool GetBooleanAppSetting(this Configuration appConfig, string key, bool defaultValue)
        {
            // Passing null as the default lets an absent key be told apart from any present value.
            string stringValue = appConfig.GetAppSetting(key, null);

            if (stringValue == null)
            {
                return defaultValue;
            }

            bool boolValue;
            // Accepts "true" or "false" in any letter case.
            if (bool.TryParse(stringValue, out boolValue))
            {
                return boolValue;
            }

            int intValue;
            // Integer fallback: "0" gives false, and any other integer, such as "1" or "-5", gives
            // true.
            if (int.TryParse(stringValue, out intValue))
            {
                return intValue != 0;
            }

            // Text that is neither, such as "yes", falls back to the default.
            return defaultValue;
        }

        /// <summary>
        /// Returns the value of an application setting converted to an integer
        /// </summary>
        /// <param name="appConfig">App configuration</param>
        /// <param name="key">Key for the app setting</param>
        /// <param name="defaultValue">Default value in case the app setting doesn't exist</param>
        /// <returns>The integer value of the setting, or defaultValue if the setting doesn't exist</returns>
        public static int GetIntegerAppSetting(this Configuration appConfig, string key, int defaultValue)
        {
            string stringValue = appConfig.GetAppSetting(key, null);

            if (stringValue == null)
            {
                return defaultValue;
            }

            int intValue;
            // Non-numeric or out-of-range text, such as "12a" or "99999999999", returns the
            // default.
            if (int.TryParse(stringValue, out intValue))
            {
                return intValue;
            }

            return defaultValue;
        }

        /// <summary>
        /// Returns the value of an application setting converted to an Enum
        /// </summary>
        /// <typeparam name="TEnum">Type parameter of the desired enum type</typeparam>
        /// <param name="appConfig">App configuration</param>
        /// <param name="key">Key for the app setting</param>
        /// <param name="defaultValue">Default value in case the app setting doesn't exist</param>
        /// <returns>The Enum value of the setting, or defaultValue if the setting doesn't exist</returns>
        public static TEnum GetEnumAppSetting<TEnum>(this Configuration appConfig, string key, TEnum defaultValue)
        {
            string appSetting = appConfig.GetAppSetting(key, null);

            if (appSetting == null)
            {
                return defaultValue;
            }

            try
            {
                // Names are matched without regard to case. Enum.Parse also takes numeric text,
                // and a number with no named member is still returned as a TEnum.
                return (TEnum)Enum.Parse(typeof(TEnum), appSetting, true);
            }
            catch (ArgumentException)
            {
                // Unknown names and blank text end here and return the default. A TEnum that is
                // not an enum type does too.
                return defaultValue;
            }
        }

        #endregion
    }
}
