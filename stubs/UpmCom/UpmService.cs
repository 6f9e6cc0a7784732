// Stand-in for the UPM service (a Windows service these machines lack) behind the UpmCom interop: it keeps the
// reset tasks it was given. A task runs for TaskDuration, then is complete with reset status 0, unless it is
// cancelled first (aborted). The reset of the profile store itself cannot run here; nothing is copied.
using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace UpmCom
{
    public static class UpmService
    {
        const uint ErrorInvalidSid = 1337, ErrorNotFound = 1168, ErrorIoPending = 997, ErrorCancelled = 1223;

        class ResetTask
        {
            internal string BackupPath;
            internal DateTime Ends;
            internal bool Aborted;

            internal UPM_TASK_STATE State =>
                Aborted ? UPM_TASK_STATE.UPM_TASK_STATE_ABORTED
                : DateTime.UtcNow >= Ends ? UPM_TASK_STATE.UPM_TASK_STATE_COMPLETE : UPM_TASK_STATE.UPM_TASK_STATE_RUNNING;
        }

        static readonly Dictionary<uint, ResetTask> tasks = new Dictionary<uint, ResetTask>();
        static uint lastTaskId;

        /// <summary>How long a reset runs before it is complete.</summary>
        public static TimeSpan TaskDuration { get; set; } = TimeSpan.FromSeconds(5);

        internal static int Generation { get; private set; }

        /// <summary>The service stops and starts again, as after a crash: its tasks and connections are lost.</summary>
        public static void Restart()
        {
            lock (tasks)
            {
                tasks.Clear();
                Generation++;
            }
        }

        internal static void ResetProfile(UPM_PROFILE_TYPE profileType, string sid, string backupPath, out uint taskId, out uint status)
        {
            taskId = 0;
            try
            {
                new SecurityIdentifier(sid);
            }
            catch (ArgumentException)
            {
                status = ErrorInvalidSid;
                return;
            }
            lock (tasks)
            {
                taskId = ++lastTaskId;
                tasks[taskId] = new ResetTask { BackupPath = backupPath ?? "", Ends = DateTime.UtcNow + TaskDuration };
            }
            status = 0;
        }

        internal static void QueryTaskStatus(uint taskId, out UPM_TASK_STATE taskState, out uint status)
        {
            lock (tasks)
            {
                ResetTask task;
                taskState = tasks.TryGetValue(taskId, out task) ? task.State : UPM_TASK_STATE.UPM_TASK_STATE_RUNNING;
                status = task == null ? ErrorNotFound : 0;
            }
        }

        /// <summary>Stops the task if it still runs; it then reports itself aborted.</summary>
        internal static void CancelTask(uint taskId, out uint status)
        {
            lock (tasks)
            {
                ResetTask task;
                status = tasks.TryGetValue(taskId, out task) ? 0 : ErrorNotFound;
                if (task != null && task.State == UPM_TASK_STATE.UPM_TASK_STATE_RUNNING)
                    task.Aborted = true;
            }
        }

        internal static void ResetProfileResult(uint taskId, out uint resetStatus, out string backupPath, out object foldersCopied,
            out object foldersNotCopied, out uint status)
        {
            lock (tasks)
            {
                ResetTask task;
                tasks.TryGetValue(taskId, out task);
                status = task == null ? ErrorNotFound : task.State == UPM_TASK_STATE.UPM_TASK_STATE_RUNNING ? ErrorIoPending : 0;
                resetStatus = task != null && task.Aborted ? ErrorCancelled : 0;
                backupPath = task?.BackupPath;
                foldersCopied = new string[0];
                foldersNotCopied = new string[0];
            }
        }
    }
}
