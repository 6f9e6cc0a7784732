using System;
using System.Collections.Generic;
using System.Globalization;
using Obrotro.Fma.Sdk.Registry;
using Obrotro.Fma.Sdk.Utilities;

namespace Obrotro.Fma.Sdk.ServiceCommon
{
    /// <summary>
    /// Immutable class representing all the data needed to create a VirtualSiteContext.
    /// </summary>
    public class VirtualSiteDescriptor : IVirtualSiteDescriptor
    {
        /// <summary>
        /// Holds the result of SqlUtils.ConnectionStringForTracing, computed once in the
        /// constructor and used only by ToString.
        /// </summary>
        private readonly string _sqlString;

        /// <summary>
        /// Constructor for VSD. The connection string is required; other missing arguments
        /// default to empty values.
        /// </summary>
        /// <param name="vsId"></param>
        /// <param name="siteDbConnectionString"></param>
        /// <param name="serviceKey"></param>
        /// <param name="serviceInstanceId"></param>
        /// <param name="serviceName"></param>
        /// <param name="customerName"></param>
        /// <param name="dbEncryptionKeys"></param>
        /// <param name="eTag"></param>
        /// <param name="registry"></param>
        public VirtualSiteDescriptor(
            Guid vsId,
            string siteDbConnectionString,
            string serviceKey = null,
            string serviceInstanceId = null,
            string serviceName = null,
            string customerName = null,
            Dictionary<string, string> dbEncryptionKeys = null,
            string eTag = null,
            IRegistrySettings registry = null)
        {
            VirtualSiteId = vsId;
            // Only the connection string is required. Every other member is defaulted below, so no
            // property of this class is ever null.
            SiteDBConnectionString = siteDbConnectionString ?? throw new ArgumentNullException("siteDbConnectionString");
            // Empty defaults keep ToString and the context's properties free of null checks.
            // ServiceKey in particular is substringed in ToString.
            ServiceKey = serviceKey ?? string.Empty;
            ServiceInstanceId = serviceInstanceId ?? string.Empty;
            ServiceName = serviceName ?? string.Empty;
            CustomerName = customerName ?? string.Empty;
            // A fresh empty dictionary per descriptor, so descriptors built without keys never
            // share one instance.
            DbEncryptionKeys = dbEncryptionKeys ?? new Dictionary<string, string>();
            ETag = eTag ?? string.Empty;
            // Without explicit settings, registry values come from the site's own database through
            // its connection string. Assignment order matters: SiteDBConnectionString must already
            // be set here.
            Registry = registry ?? new VirtualSiteDBConnectionSettings(SiteDBConnectionString);
            // Uses the value returned by ConnectionStringForTracing rather than the connection
            // string itself in trace output.
            _sqlString = SqlUtils.ConnectionStringForTracing(SiteDBConnectionString);
        }

        /// <summary>
        /// ADO.NET connection string that will connect us with the database provisioned for our site
        /// </summary>
        public string SiteDBConnectionString { get; }

        /// <summary>
        /// The virtual site ID
        /// </summary>
        public Guid VirtualSiteId { get; }

        /// <summary>
        /// The virtual site's customer name
        /// </summary>
        public string CustomerName { get; }

        /// <summary>
        /// Hash of the current virtual site data - used for optimistic concurrency checks with request history.
        /// </summary>
        public string ETag { get; }
        
        /// <summary>
        /// The key that identifies the service.
        /// </summary>
        public string ServiceKey { get; }

        /// <summary>
        /// This is a string which identifies a specific service instance on a service node.
        /// </summary>
        public string ServiceInstanceId { get; }

        /// <summary>
        /// The name of the service.
        /// </summary>
        public string ServiceName { get; }

        /// <summary>
        /// Database encryption keys.
        /// </summary>
        public Dictionary<string, string> DbEncryptionKeys { get; }
        public IRegistrySettings Registry { get; }

        /// <summary>
        /// Deterministic representation for debugging
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Shows at most the first five characters of ServiceKey. A key "ABCDEFGH" prints
            // "ABCDE", and a key "AB" prints "AB". Min guards against keys shorter than five
            // characters.
            return string.Format(CultureInfo.InvariantCulture, "VirtualSiteDescriptor[{0}:('{1}','{2}',{3},{4},{5},...)]",
                VirtualSiteId, _sqlString, CustomerName, ServiceName, ServiceInstanceId, ServiceKey.Substring(0, Math.Min(ServiceKey.Length, 5)));
        }
    }
}
