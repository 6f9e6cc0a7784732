/*
 * Declares data access calls for task notification state and for metadata on tasks and workflows.
 * Every call returns a SqlReturnCode and also hands back a ReturnRecord through its first out
 * parameter. The metadata calls come as parallel task and workflow sets with identical parameters.
 * Set takes one name and value with an allowUpdate flag and returns the old and new Metadata.
 * Remove returns the old Metadata, and get returns the Metadata for an object id and name as an
 * array.
 */
using System;
using Obrotro.Fma.Sdk.InterServiceManager.Types;
using Obrotro.Fma.Sdk.ServiceCore.Common;
using Obrotro.Fma.Sdk.Utilities;

namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
    public interface ITaskDalWrapper
    {
        SqlReturnCode TaskGetTaskLevelState(
            out ReturnRecord returnRecord,
            Guid taskId,
            out string implementation,
            out int notification);
        /// <summary>
        /// Takes the notification as a plain int, the same type that TaskGetTaskLevelState reports.
        /// </summary>
        SqlReturnCode TaskSetNotification(
            out ReturnRecord returnRecord,
            Guid taskId,
            int notification);
        SqlReturnCode TaskSetMetadata(
            out ReturnRecord returnRecord,
            Guid objectId,
            string objectName,
            string name,
            string value,
            bool allowUpdate,
            out Metadata oldMetadata,
            out Metadata newMetadata);
        SqlReturnCode TaskRemoveMetadata(
            out ReturnRecord returnRecord,
            Guid objectId,
            string objectName,
            string name,
            out Metadata oldMetadata);
        SqlReturnCode TaskGetMetadata(
            out ReturnRecord returnRecord,
            Guid objectId,
            string objectName,
            out Metadata[] results);
        SqlReturnCode WorkflowSetMetadata(
            out ReturnRecord returnRecord,
            Guid objectId,
            string objectName,
            string name,
            string value,
            bool allowUpdate,
            out Metadata oldMetadata,
            out Metadata newMetadata);
        SqlReturnCode WorkflowRemoveMetadata(
            out ReturnRecord returnRecord,
            Guid objectId,
            string objectName,
            string name,
            out Metadata oldMetadata);
        SqlReturnCode WorkflowGetMetadata(
            out ReturnRecord returnRecord,
            Guid objectId,
            string objectName,
            out Metadata[] results);
    }
}
