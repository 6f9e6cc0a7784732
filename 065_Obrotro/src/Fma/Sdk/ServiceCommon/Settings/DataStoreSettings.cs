namespace Obrotro.Fma.Sdk.ServiceCommon.Settings
{
    using System;
    using System.Security.Principal;
    using Obrotro.Fma.Sdk.InterServiceManager;
    using Obrotro.Fma.Sdk.Utilities;
    using Microsoft.Win32;

    /// <summary>
    /// Holds the configurations for fma datastore
    /// </summary>
    public sealed class DataStoreSettings
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DataStoreSettings"/> class.
        /// </summary>
        /// <param name="dataStoreUri">The datastore endpoint uri for the fma.</param>
        /// <param name="controlPlaneId">The controlPlaneId is used for namespace of the service.</param>
        public DataStoreSettings(Uri dataStoreUri, string controlPlaneId)
        {
            // Unlike VirtualSiteRegistrySettings, validation runs before the log call, so a null
            // argument is never traced.
            this.Uri = dataStoreUri ?? throw new ArgumentNullException("dataStoreUri");
            this.ControlPlaneId = controlPlaneId ?? throw new ArgumentNullException("controlPlaneId");

            Log.TraceEntryExit("DataStoreSettings.DataStoreSettings: uri:{0}, controlPlaneId:{1}", dataStoreUri, controlPlaneId);
        }

        /// <summary>
        /// Gets the endpoint Uri for the fma
        /// </summary>
        public Uri Uri { get; }

        /// <summary>
        /// Gets the ControlPlaneId
        /// </summary>
        public string ControlPlaneId { get; }

        /// <summary>
        /// Parses the specified connection string and returns instance of <see cref="DataStoreSettings"/>.
        /// </summary>
        /// <param name="str">Connection string</param>
        /// <returns>Instance of <see cref="DataStoreSettings"/></returns>
        public static DataStoreSettings Parse(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                throw new ArgumentNullException(nameof(str));
            }

            var url = default(string);
            var controlPlaneId = default(string);
            var split = str.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var keyValPair in split)
            {
                var pairParts = keyValPair.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                // Pairs must have exactly one '='; a url whose query contains '=' is dropped and
                // then fails below.
                if (pairParts.Length == 2)
                {
                    if (pairParts[0].Equals("control_plane_id", StringComparison.OrdinalIgnoreCase))
                    {
                        controlPlaneId = pairParts[1];
                    }
                    else if (pairParts[0].Equals("url", StringComparison.OrdinalIgnoreCase))
                    {
                        url = pairParts[1];
                    }
                }
            }

            // A missing url passes null to the Uri constructor and throws ArgumentNullException; a
            // relative url throws UriFormatException.
            return new DataStoreSettings(new Uri(url, UriKind.Absolute), controlPlaneId);
        }

        /// <summary>
        /// Parses from registry. This is a fallback if env variable is not specified.
        /// </summary>
        /// <returns>The settings read from the registry.</returns>
        public static DataStoreSettings ParseFromRegistry()
        {
            var url = default(string);
            var controlPlaneId = default(string);
            try
            {
                using (var configKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Obrotro\\Config", false))
                {
                    if (configKey != null)
                    {                        
                        url = (string)configKey.GetValue("DatastoreUri", null);
                        controlPlaneId = (string)configKey.GetValue("DatastoreControlPlaneId", null);
                    }
                }
                
            }
            catch (Exception ex)
            {
                // Registry failures are logged and rethrown as NotImplementedException carrying
                // the message.
                Log.TraceError(TraceMessageCatalog.FailedToParseAndUpdatedDataStoreSettingsCredentialsFromRegKey(
                    "DatastoreUri", "DatastoreControlPlaneId", "SOFTWARE\\Obrotro\\Config", VirtualSiteManager.ServiceName, ex.Message));
                throw new NotImplementedException(ex.Message);
            }

            // Missing DatastoreUri fails here, outside the try, so it is not logged by the catch
            // above.
            return new DataStoreSettings(new Uri(url, UriKind.Absolute), controlPlaneId);
        }

        /// <summary>
        /// Gets the datastore endpoint and controlPlaneId.
        /// </summary>
        /// <returns>The settings.</returns>
        public static DataStoreSettings Get()
        {
            DataStoreSettings settings;

            if (ServiceSettings.Instance.DataStoreSettings != null)
            {
                // this happens because ServiceSettings is Singleton
                settings = ServiceSettings.Instance.DataStoreSettings;
            }
            else
            {
                var envValue =
                    Environment.GetEnvironmentVariable(
                        "DATA_STORE_SETTINGS");

                // A set but empty DATA_STORE_SETTINGS goes to Parse and throws rather than falling
                // back to the registry.
                settings = envValue != null
                    ? DataStoreSettings.Parse(envValue)
                    : ParseFromRegistry();

                // cache it.
                ServiceSettings.Instance.DataStoreSettings = settings;
            }

            return settings;
        }
    }
}
