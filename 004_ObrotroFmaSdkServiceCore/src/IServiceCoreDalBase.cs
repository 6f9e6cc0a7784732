/*
 * Declares the service core's database calls: reading the schema version, checking for a running
 * update, adding and removing a service, and its start, poll and stop lifecycle.
 */
namespace Obrotro.Fma.Sdk.ServiceCore
{
    using System;
    using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets;

    /// <summary>The service core's stored-procedure calls, as ServiceCoreDalBase (generated) implements them.</summary>
    public interface IServiceCoreDalBase
    {
        SqlReturnCode VersionGetCurrentDBSchemaVersion(out Version version);

        bool IsDatabaseUpdateInProgress();

        /// <summary>
        /// Returns the int identifier that ServiceStop and ServiceActivityPoll take, so a service
        /// starts before it polls or stops. The auto-enroll start and stop pair follows the same
        /// order.
        /// </summary>
        int ServiceStart(Guid serviceHostId, string operatingSystemType, string operatingSystemVersion, string serviceVersion, string dnsName, string samName);

        SqlReturnCode ServiceStop(int serviceUniqueIdentifier);

        int ServiceStartAutoEnroll(Guid serviceHostId, string operatingSystemType, string operatingSystemVersion, string serviceVersion, string dnsName, string samName, string databaseUserName, string controllerSid);

        SqlReturnCode ServiceStopAutoEnroll(int serviceUniqueIdentifier);

        int AddService(string databaseUserName, Guid serviceHostId, string sid, string dnsName, string machineName);

        /// <summary>
        /// Removal goes by sid, not by the identifier a start returned.
        /// </summary>
        SqlReturnCode RemoveService(string sid);

        SqlReturnCode ServiceActivityPoll(int serviceUniqueIdentifier);
    }
}
