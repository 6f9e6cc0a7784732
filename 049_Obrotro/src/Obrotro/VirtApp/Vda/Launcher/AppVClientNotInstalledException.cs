/*
 * Serializable exception type that adds nothing to Exception and exposes the default, message and
 * message-plus-inner constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Obrotro.VirtApp.Vda.Launcher
{
    [Serializable]
    public class AppVClientNotInstalledException : Exception
    {
        public AppVClientNotInstalledException() { }

        public AppVClientNotInstalledException(string message) : base(message) { }

        public AppVClientNotInstalledException(string message, Exception inner) : base(message, inner) { }


        /// <summary>
        /// Lets the serializer rebuild the exception, including its message and inner exception,
        /// from stored data.
        /// </summary>
        protected AppVClientNotInstalledException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
/*********************** End of File ************************/
