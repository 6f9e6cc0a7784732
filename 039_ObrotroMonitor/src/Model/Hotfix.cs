/*
 * Describes a hotfix by name, article, file, version and the component it targets, with timestamps
 * from EntityBase. The machines it is recorded against are reached through its MachineHotfixLog
 * entries.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Monitor.Model
{
    public class Hotfix : EntityBase
    {
        #region Instantiation

        /// <summary>
        /// constructor for this object
        /// </summary>
        public Hotfix()
        {
            // new Guid() produces Guid.Empty; it does not generate a unique value, so Id holds
            // that value until something assigns it.
            Id = new Guid();
        }

        #endregion Instantiation

        #region Public Properties

        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Article { get; set; }

        public string ArticleName { get; set; }

        public string FileName { get; set; }

        public string FileFormat { get; set; }

        public string Version { get; set; }

        public string ComponentName { get; set; }

        public string ComponentVersion { get; set; }

        public virtual IList<MachineHotfixLog> MachineHotfixLogs { get; set; }

        #endregion Public Properties
    }
}
