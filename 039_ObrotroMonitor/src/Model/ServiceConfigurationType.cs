/*
 * Keys for service configuration entries, numbered 0 to 17 in order, so inserting a member shifts
 * every later value.
 */
namespace Obrotro.Monitor.Model
{
    /// <summary>
    /// an enumeration of configuration types
    /// </summary>
    public enum ServiceConfigurationType
    {
        EnableSendDataToObrotroAnalytics,
        AnalyticsCustomerId,
        AnalyticsCustomerName,
        AnalyticsUserName,
        DirectoryServiceEndpoint,
        ServiceStateEndpoint,
        AnalyticsServiceName,
        AnalyticsServiceInstanceId,
        AnalyticsServiceEncryptedPrivateKey,
        RoutingTemplateUrl,
        /// <summary>
        /// Differs from ServiceStateEndpoint only in case; the two are separate members, 10 and 5.
        /// </summary>
        ServiceStateEndPoint,
        CustomerId,
        InstanceId,
        CustomerInfoIdentifierId,
        SendDataEnabled,
        PrivateKey,
        ServiceName,
        ServiceInstanceId,
    }
}
