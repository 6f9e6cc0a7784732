namespace Obrotro.Monitor.Model
{
    using System;
    using Enums;

    /// <summary>
    /// An instance of this class holds the log of tasks that are executed by data management.
    /// </summary>
    public class TaskLog : EntityBase
    {
        /// <summary>
        /// These enum fields hold the real values; the int properties below expose them as integers
        /// for database mapping.
        /// </summary>
        private TaskCategory taskCategory;
        private DataManagementTask task;
        /// <summary>
        /// Casting an int to an enum is not checked, so an out-of-range number is kept and read
        /// back unchanged.
        /// </summary>
        private TaskResult result;
        /// <summary>
        /// Gets or sets the id of the instance.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Gets or sets the start date and time of the element.
        /// </summary>
        public DateTime RunDate { get; set; }

        /// <summary>
        /// Gets or sets the level of the data management task that was triggered.
        /// </summary>
        public int TaskCategory { get { return (int)taskCategory; } set { taskCategory = (TaskCategory)value; } }

        /// <summary>
        /// Gets or sets the data management task that was triggered.
        /// </summary>
        public int Task { get { return (int)task; } set { task = (DataManagementTask)value; } }

        /// <summary>
        /// Gets or sets the result of the data management tasks that was triggered.
        /// </summary>
        public int Result { get { return (int)result; } set { result = (TaskResult)value; } }

        /// <summary>
        /// Gets or sets the error message when a task executes erroneously.
        /// </summary>
        public string ErrorMessage { get; set; }   
    }
}
