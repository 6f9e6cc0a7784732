/*
 * Links a machine to a hotfix through MachineId and HotfixId, recording an integer ChangeType and
 * a CurrentState flag alongside EntityBase timestamps.
 */
using System;

namespace Obrotro.Monitor.Model
{
    public class MachineHotfixLog : EntityBase
    {
        #region Instantiation

        /// <summary>
        /// constructor for this object
        /// </summary>
        public MachineHotfixLog()
        {
            Id = 0;
        }

        #endregion Instantiation

        #region Public Properties

        public long Id { get; set; }

        public Guid MachineId { get; set; }

        public Guid HotfixId { get; set; }

        public int ChangeType { get; set; }

        public bool CurrentState { get; set; }

        public Machine Machine { get; set; }

        public Hotfix Hotfix { get; set; }
        #endregion Public Properties
    }
}
