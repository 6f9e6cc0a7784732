/*
 * Serializable exception type with message and inner-exception constructors; it adds nothing
 * beyond Exception, so callers can only tell it apart by its type.
 */
namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public class InvalidAppVManagementServerException : Exception
    {
        public InvalidAppVManagementServerException()
        {
        }

        public InvalidAppVManagementServerException(string message)
            : base(message)
        {
        }

        public InvalidAppVManagementServerException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Deserialization needs this constructor; it only passes the stored state to the base.
        /// </summary>
        protected InvalidAppVManagementServerException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
