/*
 * Serializable exception with no state beyond Exception itself; it defines only the standard
 * constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Obrotro.VirtApp.Vda.Launcher
{
    [Serializable]
    public class PowerShellExecutionFailedException : Exception
    {
        public PowerShellExecutionFailedException() { }

        public PowerShellExecutionFailedException(string message) : base(message) { }

        public PowerShellExecutionFailedException(string message, Exception inner) : base(message, inner) { }


        /// <summary>
        /// Called during deserialization to restore the message and inner exception from the
        /// serialized data.
        /// </summary>
        protected PowerShellExecutionFailedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
/*********************** End of File ************************/
