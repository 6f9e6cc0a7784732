using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management.Instrumentation;
using System.Threading;
using S = System;

namespace Obrotro.UPM.Wmi
{
    /// <summary>
    /// Provides administrative tasks, such as cancelling the reset of a profile, to front-end programs such as Studio at a
    /// higher level than the UPM back-end COM objects UpmService and UpmTask.
    ///
    /// Tasks are relatively long-running work which is queried asynchronously by the front-end.
    /// </summary>
    public class AdminProvider : IDisposable
    {
        public AdminProvider()
        {
            // the root namespace provides instances of classes that are not
            // contained in other namespaces
            InstrumentationManager.RegisterType(typeof(Task));
        }

        /// <summary>
        /// Splits at the first comma only, so any later commas stay part of the path; with no comma
        /// the whole string is the SID and the path is null.
        /// </summary>
        private void ResetUserProfile(UpmCom.UPM_PROFILE_TYPE profileType, string sidPlusPath)
        {
            var
                commaPos = sidPlusPath.IndexOf(',');
            String
                sid,
                path;
            if (commaPos == -1)
            {
                sid = sidPlusPath;
                path = null;
            }
            else
            {
                sid = sidPlusPath.Substring(0, commaPos);
                path = sidPlusPath.Substring(commaPos+1);
            }

            // The returned task ID is discarded here; the caller finds the task only by
            // enumerating Task instances.
            Task.ResetUserProfile(profileType, sid, path);
        }

        public void Dispose()
        {
            // Undoes the registration made in the constructor, so a provider must be disposed
            // exactly once per construction.
            InstrumentationManager.UnregisterType(typeof(Task));
        }

        /// <summary>
        /// Reset the UPM profile of a user.
        /// </summary>
        /// <param name="sidPlusPath">the user's SID. Can be followed by a comma and a string that replaces the value in the ntuser.ini for the "UPMBackupRoot" value.</param>
        public void ResetUpmProfile(string sidPlusPath)
        {
            ResetUserProfile(UpmCom.UPM_PROFILE_TYPE.UPM_PROFILE, sidPlusPath);
        }

        /// <summary>
        /// Reset the Windows roaming profile of a user.
        /// </summary>
        /// <param name="sidPlusPath">the user's SID. Can be followed by a comma and a string that replaces the value in the ntuser.ini for the "UPMBackupRoot" value.</param>
        public void ResetRoamingProfile(string sidPlusPath)
        {
            ResetUserProfile(UpmCom.UPM_PROFILE_TYPE.ROAMING_USER_PROFILE, sidPlusPath);
        }
    }

    /// <summary>
    /// Abstracts tasks across the provider and UPM COM back-end.
    /// </summary>
    [ManagementEntity(Name = "Task")]
    public class Task
    {
        /// <summary>
        /// Object to lazily refresh status.
        /// </summary>
        LazyRefresher statusRefresher;
        /// <summary>
        /// Holds <see cref="IsComplete"/>, if not completed.
        /// </summary>
        bool m_isComplete;
        /// <summary>
        /// Holds <see cref="Result"/>, if not completed.
        /// </summary>
        string m_result;
        DateTime m_timeStarted;

        Task()
        {
            // Status queries go through the refresher with a value of 10, so repeated reads of
            // IsComplete and Result in quick succession do not each call the COM service.
            this.statusRefresher =
                new LazyRefresher(
                    10,
                    this.UpdateStatus
                );
            // UTC start time is what RemoveOldTasks compares against its 30-minute limit; UTC
            // keeps that comparison unaffected by local clock shifts.
            this.m_timeStarted = S::DateTime.UtcNow;
        }

        /// <summary>
        /// Unique ID for the task.
        /// </summary>
        [ManagementKey]
        public UInt32 TaskId{ get; private set; }

        /// <summary>
        /// Whether the task has completed.
        /// </summary>
        [ManagementProbe]
        public Boolean IsComplete {
            get {
                // Both probes refresh first, so the returned value may be stale only within the
                // refresher's window or when the COM query fails.
                this.statusRefresher.Refresh();
                return this.m_isComplete;
            }
        }

        /// <summary>
        /// A string representing the result of the task, if complete.
        /// </summary>
        [ManagementProbe]
        public String Result
        {
            get
            {
                this.statusRefresher.Refresh();
                return this.m_result;
            }
        }

        /// <summary>
        /// Cancel the task.
        /// </summary>
        [ManagementTask]
        public void Cancel()
        {
            Cdf.Trace.TraceEntryExit("Task.Cancel called for task {0}", TaskId );
            UInt32
                status = 0;

            // One retry after the COM server fix-up; if the call still fails the task stays in the
            // list and the timer removes it later.
            if( ! TryWithFixHelper.Do( () => Com.UpmService.CancelTask( this.TaskId, out status ),
                                                           Com.FixComServerException, 1 ))
            {
                return;
            }

            // A nonzero status leaves the task listed, so a failed cancel can be retried or will
            // be cleaned up by age.
            if (status != 0)
            {
                Cdf.Trace.TraceMsg("UPM COM CancelTask failed, status {0}", status);
                return;
            }

            lock (tasks)
            {
                tasks.Remove(this);
            }
            Cdf.Trace.TraceEntryExit("Task.Cancel exiting");
        }


        /// <summary>
        /// Reset a user's profile, applying settings in the ntuser.ini.
        /// </summary>
        /// <param name="sid">The SID of the user whose profile to reset.</param>
        public static UInt32 ResetUserProfile(UpmCom.UPM_PROFILE_TYPE profileType, string sid, string backupPath)
        {
            Cdf.Trace.TraceEntryExit("Task.ResetUserProfile, SID = {0}", sid);

            UInt32
                taskId = 0;
            UInt32
                status = 1u;

            // Status starts at 1 so an out value left unset counts as failure and no task is
            // added.
            if( ! TryWithFixHelper.Do(
                       () => Com.UpmService.ResetProfile( profileType, sid, backupPath, out taskId, out status ),
                       Com.FixComServerException, 1 ))
            {
                // Returns 0 on COM failure; a nonzero service status returns whatever task ID came
                // back, but no Task is registered for it.
                return 0;
            }

            if (status != 0u)
            {
                Cdf.Trace.TraceMsg("UPM Service ResetProfile failed, status {0}", status);
            }
            else
            {
                Cdf.Trace.TraceMsg("UPM service ResetProfile returned task ID {0}", taskId);
                Task
                    t = new Task() { TaskId = taskId };
                lock (tasks)
                {
                    tasks.Add(t);
                }
            }

            Cdf.Trace.TraceEntryExit("Task.ResetUserProfile exiting");
            return taskId;
        }

        /// <summary>
        /// Enumerate the instances of <see cref="Task"/>.
        /// </summary>
        [ManagementEnumerator]
        public static IEnumerable EnumerateTasks()
        {
            lock (tasks)
            {
                // A copy is returned so WMI can enumerate after the lock is released while other
                // threads add or remove tasks.
                return new List<Task>(tasks);
            }
        }

        /// <summary>
        /// Get the specified instance of <see cref="Task"/>.
        /// This does not update the result and completion status.
        /// </summary>
        [ManagementBind]
        public static Task GetInstance([ManagementName("TaskId")] UInt32 id)
        {
            // The id parameter matches the UInt32 key, so any task ID can be matched here.
            // Returns null when no task has the ID.
            lock (tasks)
            {
                return tasks.Find( t => t.TaskId == id );
            }
        }

        /// <summary>
        /// Get the status and result from the UPM front-end.
        /// Whether this method is actually run is controlled by the <see cref="LazyRefresher"/> instance <see cref="statusRefresher"/>.
        /// </summary>
        /// <returns>true if the update succeeded.</returns>
        bool UpdateStatus()
        {
            Cdf.Trace.TraceEntryExit("Task.UpdateStatus for task {0} entry", TaskId);

            UpmCom.UPM_TASK_STATE
                taskState = 0;
            UInt32
                status = 0;

            Cdf.Trace.TraceMsg("Task.UpdateStatus refresh time expired for task {0}, updating", TaskId);

            if( ! TryWithFixHelper.Do( () => Com.UpmService.QueryTaskStatus( this.TaskId, out taskState,
                                                                                    out status ),
                                                   Com.FixComServerException, 1 ))
            {
                return false;
            }

            if (status != 0)
            {
                Cdf.Trace.TraceMsg("QueryTaskStatus failed, status {0}", status);
                return false;
            }
            else
            {
                // Aborted counts as complete, so IsComplete becomes true even when the reset did
                // not finish normally.
                this.m_isComplete = (taskState == UpmCom.UPM_TASK_STATE.UPM_TASK_STATE_COMPLETE)
                                 || (taskState == UpmCom.UPM_TASK_STATE.UPM_TASK_STATE_ABORTED);
                if (this.m_isComplete)
                {
                    Cdf.Trace.TraceMsg("Task {0} is complete, retrieving its result", TaskId);

                    UInt32
                        resetStatus = 0;
                    String
                        backupPath = "";
                    Object
                        foldersCopiedObj = null,
                        foldersNotCopiedObj = null;

                    // The result is fetched only once the task is complete; until then Result
                    // stays null.
                    if( ! TryWithFixHelper.Do(
                                 () =>
                            {
                                Com.UpmService.ResetProfileResult( this.TaskId,
                                                               out resetStatus,
                                                               out backupPath,
                                                               out foldersCopiedObj,
                                                               out foldersNotCopiedObj,
                                                               out status );
                                // The casts throw if the COM folder arrays are not string arrays,
                                // so that failure goes through the same fix-up and retry path.
                                string[]
                                    foldersCopied = (string[]) foldersCopiedObj,
                                    foldersNotCopied = (string[]) foldersNotCopiedObj ;
                            }, Com.FixComServerException, 1 ))
                    {
                        return false;
                    }

                    if (status != 0)
                    {
                        Cdf.Trace.TraceMsg("ResetProfileResult failed, status {0}", status);
                        return false;
                    }
                    else
                    {
                        Cdf.Trace.TraceMsg("ResetProfileResult returned result {0}, backupPath {1}",
                            resetStatus, backupPath);
                        // Only the numeric reset status is exposed; the backup path and folder
                        // lists are traced or dropped.
                        this.m_result = resetStatus.ToString();
                    }
                }
            }

            Cdf.Trace.TraceEntryExit("Task.UpdateStatus exiting");
            return true;
        }

        static List<Task>
            tasks = new System.Collections.Generic.List<Task>();
        static System.Timers.Timer
            removeOldTasksTimer;
        
        /// <summary>
        /// Every 5 minutes, remove any tasks that are still in this list after 30 minutes.
        /// This is to handle the scenario where a front-end caller (e.g. Studio)
        /// calls <see cref="Task.ResetUserProfile"/> then later terminates without calling
        /// <see cref="Task.Cancel"/>.
        /// </summary>
        /// <param name="sender">Null.</param>
        /// <param name="args">Null.</param>
        private static void RemoveOldTasks(object sender, System.Timers.ElapsedEventArgs args)
        {
            Cdf.Trace.TraceEntryExit("RemoveOldTasks running");
            List<Task>
                tasksToRemove = new System.Collections.Generic.List<Task>();
            // build a list of tasks to be removed first, so that each task is
            // updated and cancelled outside the lock
            lock (tasks)
            {
                foreach (Task t in tasks)
                {
                    // Example: a task started at 10:00 is selected on the first timer tick after
                    // 10:30, so with 5-minute ticks it lives between 30 and 35 minutes.
                    if (S::DateTime.UtcNow > t.m_timeStarted.AddMinutes(30))
                    {
                        tasksToRemove.Add(t);
                    }
                }
            }
            // Removal uses identity, so a task already removed by Cancel between the snapshot and
            // this loop is harmlessly skipped.
            foreach (Task task in tasksToRemove)
            {
                // Update the result and completion status, in case the task has finished
                task.UpdateStatus();

                lock (tasks)
                {
                    Cdf.Trace.TraceMsg("Removing task {0}", task.TaskId);
                    tasks.Remove(task);
                }

                UInt32
                    status = 0;
                // The cancel is attempted after removal, so a failed cancel is only traced and the
                // task is not re-added.
                TryWithFixHelper.Do(
                                  ()
                                => {
                                                Com.UpmService.CancelTask(task.TaskId, out status);
                                                Cdf.Trace.TraceMsg("Cancelled task {0}, status {1}", task.TaskId, status);
                                  },
                                  Com.FixComServerException, 1 );
            }
            Cdf.Trace.TraceEntryExit("RemoveOldTasks exiting");
        }
        
        /// <summary>
        /// The timer starts when the type is first used, so cleanup runs only after some Task
        /// member has been touched; it is never stopped.
        /// </summary>
        static Task()
        {
            var
                interval = System.TimeSpan.FromMinutes(5).TotalMilliseconds;
            // Elapsed runs on a thread-pool thread, which is why every access to tasks is locked.
            removeOldTasksTimer = new System.Timers.Timer(interval);
            removeOldTasksTimer.Elapsed += new System.Timers.ElapsedEventHandler(RemoveOldTasks);
            removeOldTasksTimer.Enabled = true;
        }
    }
}
