namespace Obrotro.Monitor.Model
{
    using System;

    /// <summary>
    /// an instance of this class holds the load indicator of the machine at a specific point of time.
    /// </summary>
    public class LoadIndex : EntityBase
    {
        /// <summary>
        /// One row per reading; several rows can point at the same machine through MachineId.
        /// </summary>
        public LoadIndex()
        {
            // Zero marks the reading as new; a stored reading carries its database key here
            // instead.
            this.Id = 0;
        }

        /// <summary>
        /// Gets or sets the id of the instance.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Gets or sets the Effective load index object.
        /// </summary>
        public int EffectiveLoadIndex { get; set; }

        /// <summary>
        /// Gets or sets the load cpu index object.
        /// </summary>
        public int? Cpu { get; set; }

        /// <summary>
        /// Gets or sets the load memory index object.
        /// </summary>
        public int? Memory { get; set; }

        /// <summary>
        /// Gets or sets the load disk index object.
        /// </summary>
        public int? Disk { get; set; }

        /// <summary>
        /// Gets or sets the load network index object.
        /// </summary>
        public int? Network { get; set; }

        /// <summary>
        /// Gets or sets the load session count object.
        /// </summary>
        public int? SessionCount { get; set; }

        /// <summary>
        /// Gets or sets the machine id of the load index
        /// </summary>
        public Guid MachineId { get; set; }

        /// <summary>
        /// Gets or sets the machine object that is associated with the machine.
        /// </summary>
        public virtual Machine Machine { get; set; }
    }
}
