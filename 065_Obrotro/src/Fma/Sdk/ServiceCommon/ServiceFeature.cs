using System;
using System.Configuration;

using Obrotro.Fma.Sdk.Utilities;

namespace Obrotro.Fma.Sdk.ServiceCommon
{
    /// <summary>
    /// Class to control MA feature.
    /// </summary>
    public static class ServiceFeature
    {
        private static Configuration configuration;
        private static object InitLock = new object();

        /// <summary>
        /// Initializes ServiceFeature.
        /// </summary>
        /// <param name="inConfiguration">optional configuration.</param>
        public static void Initialize(Configuration inConfiguration = null)
        {
            // The lock makes concurrent first callers agree on one configuration.
            lock (InitLock)
            {
                // Only the first call sets the configuration; later ones, even with an argument,
                // change nothing. Pass a custom configuration before any IsEnabled call.
                if (configuration == null)
                {
                    if (inConfiguration != null)
                    {
                        configuration = inConfiguration;
                        return;
                    }
                    Log.TraceMsg("ServiceFeatures defaulting to ConfigurationManager.OpenExeConfiguration as source");
                    configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                    return;
                }
            }
        }

        /// <summary>
        /// check if the feature is enabled or not.
        /// </summary>
        /// <param name="feature">Name of the feature</param>
        /// <returns>true if feature is enabled, false otherwise.</returns>
        public static bool IsEnabled(FeatureName feature)
        {
            //initialize by reading the exe config if not yet initialized
            Initialize();

            bool toggle = false;

            // A feature with no appSettings key is reported as disabled.
            KeyValueConfigurationElement configElement = configuration.AppSettings.Settings[feature.ToString()];
            if (configElement != null)
            {
                // Boolean.Parse accepts "true" or "false" in any case. Any other value, including
                // empty, throws FormatException rather than returning false.
                toggle = Boolean.Parse(configElement.Value);
            }
            Log.TraceMsg("Feature:{0} isEnabled= {1}", feature, toggle);
            return toggle;
        }
    }
}
