/*
 * Drives the UPM admin WMI host's text commands through Program.Run and checks the result twice:
 * in the printed WMI rows and directly on the service through UpmIdlClass. Run feeds a whole
 * script and returns all output. NewestTaskId finds the task a command just created, and
 * ServiceState reads that task's state from the service. The static UpmService.TaskDuration
 * decides whether a task finishes at once or keeps running, so tests set it before creating tasks.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Obrotro.UPM.Wmi;
using UpmCom;
using Xunit;
using Program = Obrotro.UPM.Wmi.Host.Program;

namespace Obrotro.Tests.Part063
{
    /// <summary>The UPM admin WMI provider, driven through its host program over the WMI and UPM service stand-ins.
    /// The provider's task list and the service are process-wide, so these tests share one collection.</summary>
    [Collection("Registry")]
    public class UpmWmiProviderTests
    {
        /// <summary>
        /// Commands are separated by newlines, and the output of all of them comes back as one
        /// string, so assertions search it as a whole.
        /// </summary>
        static string Run(string script)
        {
            var output = new StringWriter();
            Program.Run(new StringReader(script), output);
            return output.ToString();
        }

        /// <summary>
        /// Relies on the newest task having the highest TaskId; if no task is listed, Max on the
        /// empty sequence throws InvalidOperationException.
        /// </summary>
        static uint NewestTaskId() => Task.EnumerateTasks().Cast<Task>().Max(t => t.TaskId);

        /// <summary>
        /// Asks the service rather than the provider's task list, so it still answers for a task
        /// the provider has dropped; a nonzero status fails the test.
        /// </summary>
        static UPM_TASK_STATE ServiceState(uint taskId)
        {
            new UpmIdlClass().QueryTaskStatus(taskId, out var state, out var status);
            Assert.Equal(0u, status);
            return state;
        }

        [Theory]
        [InlineData("reset-upm S-1-5-21-1-2-3-1001", "")]
        [InlineData("reset-roaming S-1-5-21-1-2-3-1002,/srv/backup,2", "/srv/backup,2")]
        public void ResetCreatesTaskWhoseCompletionAndResultAreReadThroughWmi(string command, string backupPath)
        {
            // A zero duration lets the task complete before the query runs. The reset-roaming case
            // expects the text after the SID, /srv/backup,2, to come back whole as the backup
            // path, while reset-upm gives an empty one.
            UpmService.TaskDuration = TimeSpan.Zero;
            var output = Run(command + "\nquery select * from Task\n");

            var id = NewestTaskId();
            Assert.Contains("TaskId=" + id + " IsComplete=True Result=0", output);
            new UpmIdlClass().ResetProfileResult(id, out _, out var path, out _, out _, out _);
            Assert.Equal(backupPath, path);
        }

        [Fact]
        public void ResetRefusedByTheServiceAddsNoTask()
        {
            // Lists the tasks, tries a reset with a malformed SID, then lists the tasks again.
            var output = Run("query select * from Task\nreset-upm not-a-sid\nquery select * from Task\n");

            // The two listings make up the two halves of the output, so equal halves mean the
            // refused reset printed nothing and left the list as it was.
            var lines = output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(lines.Take(lines.Length / 2), lines.Skip(lines.Length / 2));
        }

        [Fact]
        public void CancelThroughWmiAbortsTheTaskAndDropsIt()
        {
            // An hour-long task is still running when the cancel arrives.
            UpmService.TaskDuration = TimeSpan.FromHours(1);
            Run("reset-upm S-1-5-21-1-2-3-1003\n");
            var id = NewestTaskId();

            var output = Run("cancel " + id + "\nquery select * from Task\n");

            // The trailing space keeps id 12 from matching a row for task 120.
            Assert.DoesNotContain("TaskId=" + id + " ", output);
            Assert.Equal(UPM_TASK_STATE.UPM_TASK_STATE_ABORTED, ServiceState(id));
        }

        [Fact]
        public void HousekeepingRemovesAndCancelsOnlyTasksOlderThan30Minutes()
        {
            // Both tasks stay running, so only their age separates them; the higher id is the
            // younger task.
            UpmService.TaskDuration = TimeSpan.FromHours(1);
            Run("reset-upm S-1-5-21-1-2-3-1004\nreset-upm S-1-5-21-1-2-3-1005\n");
            var tasks = Task.EnumerateTasks().Cast<Task>().OrderByDescending(t => t.TaskId).Take(2).ToArray();
            var young = tasks[0];
            var old = tasks[1];
            // Setting the private start time of the older task to 31 minutes ago puts it past the
            // 30-minute limit without waiting; the younger task keeps its real start time.
            var started = typeof(Task).GetField("m_timeStarted", BindingFlags.NonPublic | BindingFlags.Instance);
            started.SetValue(old, DateTime.UtcNow.AddMinutes(-31));

            // The static sweep is invoked directly, with both of its arguments null.
            typeof(Task).GetMethod("RemoveOldTasks", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { null, null });

            var left = Task.EnumerateTasks().Cast<Task>().ToList();
            Assert.Contains(young, left);
            Assert.DoesNotContain(old, left);
            // Removal must also abort the old task on the service, while the young task keeps
            // running.
            Assert.Equal(UPM_TASK_STATE.UPM_TASK_STATE_ABORTED, ServiceState(old.TaskId));
            Assert.Equal(UPM_TASK_STATE.UPM_TASK_STATE_RUNNING, ServiceState(young.TaskId));
        }

        [Fact]
        public void ResetReconnectsWhenTheServiceHasRestarted()
        {
            Run("reset-upm S-1-5-21-1-2-3-1006\n");
            var before = Task.EnumerateTasks().Cast<Task>().Count();
            // The next reset must still add exactly one task after the restart, and COM must
            // remain initialized.
            UpmService.Restart();

            Run("reset-upm S-1-5-21-1-2-3-1007\n");

            Assert.Equal(before + 1, Task.EnumerateTasks().Cast<Task>().Count());
            Assert.True(Com.Initialized);
        }
    }
}
