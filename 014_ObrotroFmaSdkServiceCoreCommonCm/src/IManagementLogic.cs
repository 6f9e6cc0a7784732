/*
 * Declares service status and metadata operations that report through a ReturnRecord. The two
 * metadata changes, removing and setting, each have a StartLogging companion that takes the same
 * object ids, object name and property dictionary plus a nullable logging id and returns an
 * ILowLevelOperationScope. The change method itself takes a list of OperationDetailInfoBase in
 * place of that id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Obrotro.ConfigurationLogging.Client;
using Obrotro.Fma.Sdk.Dal;
using Obrotro.Fma.Sdk.Filtering;
using Obrotro.Fma.Sdk.InterServiceManager.Types;
using Obrotro.Fma.Sdk.ServiceCore.Common;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Service;
using System.ServiceModel;
using System.ServiceProcess;
using System.Data.SqlClient;


namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
    public interface IManagementLogic
    {
        ReturnRecord GetServiceStatus(
            out ServiceStatus status,
            out Dictionary<string, string> errorData);

        ILowLevelOperationScope StartLoggingRemoveServiceMetadata(
            Guid[] objectIds,
            string objectName,
            Dictionary<string, string> properties,
            Guid? loggingId);

        ReturnRecord RemoveServiceMetadata(
            IList<OperationDetailInfoBase> loggingDetails,
            Guid[] objectIds,
            string objectName,
            Dictionary<string, string> properties);

        ILowLevelOperationScope StartLoggingSetServiceMetadata(
            Guid[] objectIds,
            string objectName,
            Dictionary<string, string> properties,
            bool allowUpdate,
            Guid? loggingId);

        /// <summary>
        /// Unlike removal, setting carries an allowUpdate flag and hands back a string dictionary
        /// through results; its StartLogging companion takes the same flag.
        /// </summary>
        ReturnRecord SetServiceMetadata(
            IList<OperationDetailInfoBase> loggingDetails,
            Guid[] objectIds,
            string objectName,
            Dictionary<string, string> properties,
            bool allowUpdate,
            out Dictionary<string, string> results);
    }
}
