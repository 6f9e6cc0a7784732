/*
 * Exception type that only forwards to Exception's constructors, is marked serializable and adds
 * no data of its own.
 */
using System;
using System.Runtime.Serialization;

namespace Obrotro.VirtApp.Vda.Launcher
{
    [Serializable]
    public class InvalidLauncherParameterException : Exception
    {
        public InvalidLauncherParameterException() { }

        public InvalidLauncherParameterException(string message) : base(message) { }

        public InvalidLauncherParameterException(string message, Exception inner) : base(message, inner) { }


        /// <summary>
        /// Needed so the [Serializable] type can be rebuilt from SerializationInfo during
        /// deserialization.
        /// </summary>
        protected InvalidLauncherParameterException(SerializationInfo info, StreamingContext context) : base(info, context) { }


    }
}
/*********************** End of File ************************/
