using System;

namespace Obrotro.Monitor.Model.Enums
{
    /// <summary>
    /// Defines the active directory object allocation type, for example, Static, Random or Permanent (MCS only).
    /// </summary>
    public enum AllocationType
    {
        /// <summary>
        /// Unknown.
        /// </summary>
        Unknown,

        /// <summary>
        /// Static. Assigned to single user.
        /// </summary>
        Static,

        /// <summary>
        /// Allocate per connection.
        /// </summary>
        Random,

        /// <summary>
        /// Permanently assigned, may be static.
        /// </summary>
        Permanent,
        Undefined,
    }

}
