/*
 * Declares task and workflow operations whose results come back as a ReturnRecord. Each changing
 * operation has a StartLogging companion: clearing, stopping and switching workflows, and removing
 * or setting task metadata. The companion takes the same arguments plus a nullable logging id and
 * returns an ILowLevelOperationScope, while the change method takes a list of
 * OperationDetailInfoBase instead. GetWorkflowStatus has no companion and reports completion and
 * success as two out flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ServiceModel;
using Obrotro.ConfigurationLogging.Client;
using Obrotro.Fma.Sdk.InterServiceManager.Types;
using Obrotro.Fma.Sdk.ServiceCore.Common;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Service;
namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
    public interface ITaskLogic
    {
        ILowLevelOperationScope StartLoggingClearWorkflow(Guid task, Guid? loggingId);

        ReturnRecord ClearWorkflow(IList<OperationDetailInfoBase> loggingDetails, Guid task);

        ReturnRecord GetWorkflowStatus(Guid task, out bool isComplete, out bool wasSuccess);

        ILowLevelOperationScope StartLoggingRemoveTaskMetadata(
            Guid[] objectIds,
            string objectName,
            Dictionary<string, string> properties,
            Guid? loggingId);

        /// <summary>
        /// Metadata calls here take many object ids but a single object name and a dictionary of
        /// properties. ITaskDalWrapper, by contrast, handles one object id and one name per call.
        /// </summary>
        ReturnRecord RemoveTaskMetadata(
            IList<OperationDetailInfoBase> loggingDetails,
            Guid[] objectIds,
            string objectName,
            Dictionary<string, string> properties);

        ILowLevelOperationScope StartLoggingSetTaskMetadata(
            Guid[] objectIds,
            string objectName,
            Dictionary<string, string> properties,
            bool allowUpdate,
            Guid? loggingId);

        ReturnRecord SetTaskMetadata(
            IList<OperationDetailInfoBase> loggingDetails,
            Guid[] objectIds,
            string objectName,
            Dictionary<string, string> properties,
            bool allowUpdate,
            out Dictionary<string, string> results);

        ILowLevelOperationScope StartLoggingStopWorkflow(Guid task, Guid? loggingId);

        ReturnRecord StopWorkflow(IList<OperationDetailInfoBase> loggingDetails, Guid task);

        ILowLevelOperationScope StartLoggingSwitchWorkflows(
            string host,
            Guid? loggingId);

        ReturnRecord SwitchWorkflows(
            IList<OperationDetailInfoBase> loggingDetails,
            string host);
    }
}
