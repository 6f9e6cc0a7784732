/*
 * Records one run of a data management task: its date, category, task, result and error message.
 * Each int property casts to and from a private enum field. There is no constructor, so all three
 * values start at 0.
 */
using System;
using System.Threading.Tasks;
using Obrotro.Monitor.Model.Enums;

namespace Obrotro.Monitor.Model.V2
{
    public class TaskLog : EntityBase
    {
        private TaskCategory taskCategory;
        private DataManagementTask task;
        private TaskResult result;

        public long Id { get; set; }
        public DateTime RunDate { get; set; }
        public int TaskCategory
        {
            get { return (int)taskCategory; }
            set
            {
                this.taskCategory = (TaskCategory)value;
            }
        }

        public int Task
        {
            get { return (int)task; }
            set
            {
                this.task = (DataManagementTask)value;
            }
        }

        public int Result
        {
            get { return (int)result; }
            set
            {
                this.result = (TaskResult)value;
            }
        }

        public string ErrorMessage { get; set; }
    }
}
