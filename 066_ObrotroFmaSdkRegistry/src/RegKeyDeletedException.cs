namespace Obrotro.Fma.Sdk.Registry
{
    using System;

    /// <summary>
    /// This exception gets thrown when the RootKey of a RegistryRoot was deleted.
    /// </summary>
    public class RegKeyDeletedException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the RegKeyDeletedException class
        /// </summary>
        /// <param name="message">The message for this exception.</param>
        public RegKeyDeletedException(string message)
            : base(message)
        {
        }
    }
}
