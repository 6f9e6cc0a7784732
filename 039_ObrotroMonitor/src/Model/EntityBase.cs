using System;

namespace Obrotro.Monitor.Model
{
    /// <summary>
    /// Represents an entity base
    /// </summary>
    public class EntityBase
    {
        #region Instantiation

        /// <summary>
        /// Represents an entity base constructor
        /// </summary>
        public EntityBase()
        {
            // The two values come from separate clock reads, so they can differ by a few ticks.
            CreatedDate = DateTime.UtcNow;
            ModifiedDate = DateTime.UtcNow;
        }

        #endregion Instantiation

        #region Public Properties

        /// <summary>
        /// Gets or sets the created date
        /// </summary>
        public DateTime CreatedDate { get; set; }

        /// <summary>
        /// Gets or sets the modified date
        /// </summary>
        public DateTime ModifiedDate { get; set; }

        #endregion Public Properties
    }
}
