/*
 * Serializable exception with no data of its own, offering the usual message, inner-exception and
 * serialization constructors so it can carry a cause.
 */
using System;
using System.Runtime.Serialization;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    [Serializable]
    public class PowerShellException : Exception
    {
        public PowerShellException()
        {
        }

        public PowerShellException(string message) : base(message)
        {
        }

        public PowerShellException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Used by the runtime to rebuild the exception when it is deserialized.
        /// </summary>
        protected PowerShellException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
