using System;

namespace Obrotro.Monitor.Logic
{
    /// <summary>
    /// Methods and properties related to Monitor configuration in the cloud
    /// </summary>
    public class AnalyticsConfigurations
    {
        /// <summary>
        /// Customer ID for subscribed customer who wishes to upload Monitor data
        /// </summary>
        public string CloudCustomerId { get; set; }

        /// <summary>
        /// Customer name
        /// </summary>
        public string CloudCustomerName { get; set; }

        /// <summary>
        /// Logon user name
        /// </summary>
        public string CloudLogOnUserName { get; set; }

        /// <summary>
        /// Analytics service created for customer
        /// </summary>
        public string AnalyticsServiceName { get; set; }

        /// <summary>
        /// Analytics service instance ID
        /// </summary>
        public Guid ServiceInstanceId { get; set; }

        /// <summary>
        /// Analytics service key
        /// </summary>
        public char[] ServicePrivateKey { get; set; }

        /// <summary>
        /// Analytics service state URL
        /// </summary>
        public Uri ServiceStateUrl { get; set; }

        /// <summary>
        /// Analytics service directory URL
        /// </summary>
        public Uri DirectoryServiceUrl { get; set; }

        /// <summary>
        /// Analytics service routing template URL
        /// </summary>
        public string RoutingTemplateUrl { get; set; }

    }
}
