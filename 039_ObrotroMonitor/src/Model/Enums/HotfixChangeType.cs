using System;

namespace Obrotro.Monitor.Model.Enums
{
    /// <summary>
    /// Type of change made to a hotfix.
    /// </summary>
    public enum HotfixChangeType
    {
        /// <summary>
        /// Removed
        /// </summary>
        Remove = 0,
        /// <summary>
        /// Added
        /// </summary>
        Add = 1,
        Removed = Remove,
        Added = Add,
    }
}
