/*
 * Plain serializable exception type built entirely on Exception, with message, inner-exception and
 * deserialization constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Obrotro.VirtApp.Vda.Launcher
{
    [Serializable]
    public class SyncFailedException : Exception
    {
        public SyncFailedException() { }

        public SyncFailedException(string message) : base(message) { }

        public SyncFailedException(string message, Exception inner) : base(message, inner) { }


        /// <summary>
        /// Restores the base exception state when the object is deserialized.
        /// </summary>
        protected SyncFailedException(SerializationInfo info, StreamingContext context) : base(info, context) { }


    }
}
/*********************** End of File ************************/
