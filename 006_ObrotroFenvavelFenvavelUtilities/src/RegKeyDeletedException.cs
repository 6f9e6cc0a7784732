using System;

namespace Obrotro.Fenvavel.FenvavelUtilities
{
    /// <summary>
    /// This <see cref="Exception"/> is thrown when a <see cref="RegistryKey"/> is touched after it has been deleted.
    /// </summary>
    public class RegKeyDeletedException : Exception
    {
        /// <summary>
        /// Creates an instance of the <see cref="RegKeyDeletedException"/>
        /// </summary>
        public RegKeyDeletedException(string message) : base(message)
        {
        }
    }
}
