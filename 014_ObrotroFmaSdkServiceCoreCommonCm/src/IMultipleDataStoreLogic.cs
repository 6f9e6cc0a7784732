/*
 * Declares listing of data store configurations and the reset of one named data store. The reset
 * is paired with a StartLogging method that takes the same store name plus a nullable logging id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Authentication;
using System.ServiceModel;
using System.ServiceProcess;
using Obrotro.ConfigurationLogging.Client;
using Obrotro.Fma.Sdk.Dal;
using Obrotro.Fma.Sdk.Filtering;
using Obrotro.Fma.Sdk.ServiceCore.Common;
using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Fma.Sdk.Utilities.Service;
namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
    public interface IMultipleDataStoreLogic
    {
        ReturnRecord GetDataStore(out DataStoreConfiguration[] dataStores);
        ILowLevelOperationScope StartLoggingResetDataStore(
            string dataStore,
            Guid? loggingId);
        /// <summary>
        /// Besides the ReturnRecord, reports the resulting ServiceStatus through an out parameter.
        /// </summary>
        ReturnRecord ResetDataStore(
            IList<OperationDetailInfoBase> loggingDetails,
            string dataStore,
            out ServiceStatus status);
    }
}
