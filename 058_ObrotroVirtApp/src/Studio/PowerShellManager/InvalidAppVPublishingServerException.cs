/*
 * Serializable exception type with the standard message and inner-exception constructors; it adds
 * no data of its own, so it is recognised by its type alone.
 */
namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public class InvalidAppVPublishingServerException : Exception
    {
        public InvalidAppVPublishingServerException()
        {
        }

        public InvalidAppVPublishingServerException(string message)
            : base(message)
        {
        }

        public InvalidAppVPublishingServerException(string message, Exception inner)
          : base(message, inner)
        {
        }

        /// <summary>
        /// Deserialization needs this constructor; it forwards the stored state unchanged to the
        /// base.
        /// </summary>
        protected InvalidAppVPublishingServerException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
