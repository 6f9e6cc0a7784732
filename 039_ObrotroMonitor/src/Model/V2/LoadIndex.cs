#region

using System;

#endregion

namespace Obrotro.Monitor.Model.V2
{
    /// <summary>
    ///     This class encapsulates load information of a delivery machine
    /// </summary>
    public class LoadIndex : EntityBase
    {
        /// <summary>
        /// One load sample for one machine. The nullable metrics may be missing from a sample.
        /// </summary>
        public LoadIndex()
        {
            // 0 until the identity value is assigned.
            Id = 0; // Since this is an identity field 
        }

        /// <summary>
        ///     Unique id of the load index which auto-increments
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        ///     Effective load index of machine.
        /// </summary>
        public Int32 EffectiveLoadIndex { get; set; }

        /// <summary>
        ///     CPU load percentage
        /// </summary>
        public Int32? Cpu { get; set; }

        /// <summary>
        ///     Memory load percentage
        /// </summary>
        public Int32? Memory { get; set; }

        /// <summary>
        ///     Disk load percentage
        /// </summary>
        public Int32? Disk { get; set; }

        /// <summary>
        ///     Network load percentage
        /// </summary>
        public Int32? Network { get; set; }

        /// <summary>
        ///     The number of sessions this machine acquires when it has this load index.
        /// </summary>
        public Int32? SessionCount { get; set; }

        /// <summary>
        ///     The ID of the machine associated with this set of load index statistics
        /// </summary>
        public Guid MachineId { get; set; }

        /// <summary>
        ///     The machine
        /// </summary>
        public virtual Machine Machine { get; set; }
    }
}
