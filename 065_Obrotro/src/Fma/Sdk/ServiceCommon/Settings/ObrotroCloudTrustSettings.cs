namespace Obrotro.Fma.Sdk.ServiceCommon.Settings
{
    using System;
    using System.Globalization;
    using System.Text;
    using Obrotro.Fma.Sdk.InterServiceManager;
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Diagnostics.Tracing;
    using Microsoft.Win32;
    using System.Security.Principal;

    /// <summary>
    /// Holds the configurations for trust on behalf of a service using CWS Auth.
    /// </summary>
    public sealed class ObrotroCloudTrustSettings
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ObrotroCloudTrustSettings"/> class.
        /// </summary>
        /// <param name="serviceKey">The CC service key secret of the current service.</param>
        /// <param name="serviceName">The name of the current service as registered in CWS.</param>
        /// <param name="instanceId">The service instance Guid (optional).</param>
        /// <param name="customerId">The CC customer ID provided with the incoming user request.</param>
        public ObrotroCloudTrustSettings(string serviceKey, string serviceName, string instanceId, string customerId, string routingTemplate)
        {
            // The service key is never logged, only whether it is present; the other fields are
            // written in clear.
            Log.TraceEntryExit("ObrotroCloudTrustSettings.ObrotroCloudTrustSettings: serviceKey:{0}, serviceName:{1}, instanceId:{2}, customerId:{3}, routingTemplate:{4}",
                string.IsNullOrEmpty(serviceKey) ? "**missing**" : "**hidden**",
                serviceName,
                instanceId,
                customerId,
                routingTemplate);
            // ServiceKey and ServiceName are mandatory; RouteTemplate and CustomerId default to
            // empty, while InstanceId may stay null.
            this.ServiceKey = serviceKey ?? throw new ArgumentNullException("serviceKey");
            this.ServiceName = serviceName ?? throw new ArgumentNullException("serviceName");
            this.RouteTemplate = routingTemplate ?? string.Empty;
            this.InstanceId = instanceId;
            this.CustomerId = customerId ?? string.Empty;
            // The SID is derived from the upper-cased name, so "svc" and "SVC" map to the same
            // identity.
            this.ServiceSid = ObrotroCloudAuthHelper.StringToVirtualSid(ServiceName.ToUpperInvariant());
        }

        /// <summary>
        /// Gets the CC service key of the current service.
        /// </summary>
        public String ServiceKey { get; }

        /// <summary>
        /// Gets the service's registered CC service name.
        /// </summary>
        public String ServiceName { get; }

        /// <summary>
        /// Gets the  CC defined service instance GUID.
        /// </summary>
        public String InstanceId { get; }

        /// <summary>
        /// Gets the  JWT customer ID provided with the CC user's request.
        /// </summary>
        public String CustomerId { get; }

        /// <summary>
        /// Gets the routing template endpoint.
        /// </summary>
        public String RouteTemplate { get; }

        /// <summary>
        /// Gets the security identifier that can be used to impersonate the current service too.
        /// </summary>
        public SecurityIdentifier ServiceSid { get; }

        /// <summary>
        /// Parses the specified semi-colon list of key=value pair.
        /// </summary>
        /// <param name="str">List of key=values pairs of settings</param>
        /// <returns>Instance of <see cref="ObrotroCloudTrustSettings"/></returns>
        public static ObrotroCloudTrustSettings Parse(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                throw new ArgumentNullException(nameof(str));
            }

            var sbServiceJwt = new StringBuilder();
            var serviceName = default(string);
            var instanceId = default(string);
            var customerId = default(string);
            var routingTemplate = default(string);

            var split = str.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var keyValPair in split)
            {
                // Split without RemoveEmptyEntries keeps empty pieces so that '=' padding in the
                // key can be rebuilt below.
                var pairParts = keyValPair.Split('=');
                if (pairParts[0].Equals("svckey", StringComparison.OrdinalIgnoreCase))
                {
                    // The key value may contain '='. Each empty piece after the first stands for
                    // one '='; for example "svckey=ab==" splits to ["svckey","ab","",""] and
                    // rebuilds "ab==". An '=' between two non-empty parts is lost, so "a=b"
                    // becomes "ab".
                    sbServiceJwt.Append(pairParts[1]);
                    for (var i = 2; i < pairParts.Length; i++)
                    {
                        sbServiceJwt.Append(pairParts[i].Length == 0 ? "=" : pairParts[i]);
                    }

                    continue;
                }

                // svcname and routing_template take only the piece after the first '=', so any
                // later '=' and text after it are dropped; a pair with no '=' throws
                // IndexOutOfRangeException.
                if (pairParts[0].Equals("svcname", StringComparison.OrdinalIgnoreCase))
                {
                    serviceName = pairParts[1];
                    continue;
                }

                // instance and customer are honoured only with exactly one '='; an empty value
                // becomes null, and the constructor turns a null customer into an empty string.
                if (pairParts[0].Equals("instance", StringComparison.OrdinalIgnoreCase) && pairParts.Length == 2)
                {
                    instanceId = !string.IsNullOrEmpty(pairParts[1]) ? pairParts[1] : null;
                    continue;
                }

                if (pairParts[0].Equals("customer", StringComparison.OrdinalIgnoreCase) && pairParts.Length == 2)
                {
                    customerId = !string.IsNullOrEmpty(pairParts[1]) ? pairParts[1] : null;
                    continue;
                }
                if (pairParts[0].Equals("routing_template", StringComparison.OrdinalIgnoreCase))
                {
                    routingTemplate = pairParts[1];
                    continue;
                }
            }

            // If no svckey pair is present the key is an empty string, which the constructor
            // accepts because it only rejects null.
            return new ObrotroCloudTrustSettings(sbServiceJwt.ToString(), serviceName, instanceId, customerId, routingTemplate);
        }

        /// <summary>
        /// Parses from registry. This is a fallback if environment variables are not available.
        /// </summary>
        /// <returns>The settings read from the registry.</returns>
        public static ObrotroCloudTrustSettings ParseFromRegistry()
        {
            var serviceKey = default(string);
            var serviceName = default(string);
            var instanceId = default(string);
            var customerId = default(string);
            var routingTemplate = default(string);
            try
            {
                using (var configKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Obrotro\\Config", false))
                {
                    if (configKey != null)
                    {
                        // Any of these values may be absent and come back null; a missing
                        // PrivateKey or ServiceName then fails in the constructor after the try
                        // block, not in the catch.
                        serviceKey = (string)configKey.GetValue("PrivateKey", null);
                        serviceName = (string)configKey.GetValue("ServiceName", null);
                        instanceId = (string)configKey.GetValue("InstanceId", null);
                        customerId = (string)configKey.GetValue("TenantId", null);
                    }
                }
                using (var configKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Obrotro\\Identity\\Cws", false))
                {
                    if (configKey != null)
                    {
                        routingTemplate = (string)configKey.GetValue("RoutingTemplateUri", null);
                        if (!string.IsNullOrEmpty(routingTemplate))
                        {
                            var customerTemplateIndex = routingTemplate.IndexOf("/[customer]", StringComparison.OrdinalIgnoreCase);
                            if (customerTemplateIndex > 1)
                            {
                                routingTemplate = routingTemplate.Substring(0, customerTemplateIndex);
                            }
                        }
                    }
                }                
            }
            catch (Exception ex)
            {
                // Registry access failures are logged and rethrown as a registration error
                // carrying only the message.
                Log.TraceError(TraceMessageCatalog.FailedToParseCCCredentialsFromRegKey(
                    "PrivateKey", "ServiceName", "InstanceId",
                    "TenantId", "SOFTWARE\\Obrotro\\Config", VirtualSiteManager.ServiceName, ex.Message));
                throw new ServiceRegistrationInternalErrorException(ex.Message);
            }
            return new ObrotroCloudTrustSettings(serviceKey, serviceName, instanceId, customerId, routingTemplate);
        }

        /// <summary>
        /// Gets the Obrotro Cloud trust settings, used for trusting with other services.
        /// </summary>
        /// <returns>The settings.</returns>
        public static ObrotroCloudTrustSettings Get()
        {
            ObrotroCloudTrustSettings settings;

            if (ServiceSettings.Instance.ObrotroCloudTrustSettings != null)
            {
                // this happens because ServiceSettings is Singleton
                settings = ServiceSettings.Instance.ObrotroCloudTrustSettings;
            }
            else
            {
                var envValue =
                    Environment.GetEnvironmentVariable(
                        "OBROTRO_CLOUD_TRUST_SETTINGS");

                settings = envValue != null
                    ? Parse(envValue)
                    : ParseFromRegistry();

                // cache it.
                ServiceSettings.Instance.ObrotroCloudTrustSettings = settings;
            }

            // ToString omits the service key, so this log line stays free of it.
            Obrotro.Fma.Sdk.Utilities.Log.TraceEntryExit("ObrotroCloudTrustSettings.Get: {0}", settings);
            return settings;
        }

        /// <summary>
        /// Returns a description of the settings without the service key.
        /// </summary>
        /// <returns>The description.</returns>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "ServiceName:{0}, InstanceId:{1}, CustomerId:{2}, RouteTemplate:{3}", ServiceName, InstanceId, CustomerId, RouteTemplate);
        }
    }
}
