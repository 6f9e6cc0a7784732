/*
 * Combines SQL data store, key sharing and site services access with calls that register, start,
 * stop and poll a service and read the schema version.
 */
using System;
using Obrotro.Fma.Sdk.ServiceCore.Common;
using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets;

namespace Obrotro.Fma.Sdk.ServiceCore
{
    public interface IDalWrapper : ISqlDataStore, IKeySharingDal, ISiteServicesDal
    {
        #region Service and version information

        /// <summary>
        /// Each call declared here reports its details through an out ReturnRecord, besides its
        /// SqlReturnCode, int or bool result.
        /// </summary>
        SqlReturnCode VersionGetCurrentDBSchemaVersion(out ReturnRecord returnRecord, out Version version);
        bool IsDatabaseUpdateInProgress(out ReturnRecord returnRecord);

        int ServiceStart(out ReturnRecord returnRecord, Guid serviceHostId, string operatingSystemType,
                         string operatingSystemVersion, string serviceVersion, string dnsName, string samName);

        SqlReturnCode ServiceStop(out ReturnRecord returnRecord, int serviceUniqueIdentifier);

        /// <summary>
        /// The auto-enroll variant takes the ServiceStart parameters plus a database user name and
        /// a controller SID, and it has its own stop call.
        /// </summary>
        int ServiceStartAutoEnroll(out ReturnRecord returnRecord, Guid serviceHostId, string operatingSystemType,
                                   string operatingSystemVersion, string serviceVersion, string dnsName,
                                   string samName, string databaseUserName, string controllerSid);

        SqlReturnCode ServiceStopAutoEnroll(out ReturnRecord returnRecord, int serviceUniqueIdentifier);

        int AddService(out ReturnRecord returnRecord, string databaseUserName, Guid serviceHostId, string sid,
                       string dnsName, string machineName);

        /// <summary>
        /// RemoveService identifies the service only by SID, while AddService also takes a database
        /// user, host id, DNS name and machine name.
        /// </summary>
        SqlReturnCode RemoveService(out ReturnRecord returnRecord, string sid);
        SqlReturnCode ServiceActivityPoll(out ReturnRecord returnRecord, int serviceUniqueIdentifier);

        #endregion
    }
}
