#region

using System;

#endregion

namespace Obrotro.Monitor.Model.V2
{
    /// <summary>
    ///     This maintains a record of change in status of Hotfix for a machine
    /// </summary>
    public class MachineHotfixLog : EntityBase
    {
        /// <summary>
        /// A single add or remove of a hotfix on a machine.
        /// </summary>
        public MachineHotfixLog()
        {
            // 0 until the identity value is assigned.
            Id = 0; // Since this is an identity field 
        }

        /// <summary>
        ///     Unique ID.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        ///     The ID of the machine associated with this hotfix.
        /// </summary>
        public Guid MachineId { get; set; }

        /// <summary>
        ///     The ID of the hotfix on the machine.
        /// </summary>
        public Guid HotfixId { get; set; }

        /// <summary>
        ///     The change type for this Hotfix:
        ///     <list type="table">
        ///         <listheader>
        ///             <term>Value</term>
        ///             <term>Description</term>
        ///         </listheader>
        ///         <item>
        ///             <description>0</description>
        ///             <description>Add</description>
        ///         </item>
        ///         <item>
        ///             <description>1</description>
        ///             <description>Remove</description>
        ///         </item>
        ///     </list>
        /// </summary>
        /// <remarks>
        ///     If the status of a hotfix for this machine changes
        /// </remarks>
        public int ChangeType { get; set; }

        /// <summary>
        ///     Status of the Hotfix: True if applied on the machine, False if not.
        /// </summary>
        public bool CurrentState { get; set; }

        /// <summary>
        /// Navigation for MachineId. The two must refer to the same machine.
        /// </summary>
        public Machine Machine { get; set; }

        /// <summary>
        /// Navigation for HotfixId. The two must refer to the same hotfix.
        /// </summary>
        public Hotfix Hotfix { get; set; }
    }
}
