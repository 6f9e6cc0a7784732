/*
 * Serializable exception with the three usual constructors; it declares no extra members, so its
 * message and inner exception are all it carries.
 */
using System;
using System.Runtime.Serialization;

namespace Obrotro.VirtApp.Vda.Launcher
{
    [Serializable]
    public class HashMatchFailedException : Exception
    {
        public HashMatchFailedException() { }

        public HashMatchFailedException(string message) : base(message) { }

        public HashMatchFailedException(string message, Exception inner) : base(message, inner) { }


        /// <summary>
        /// Deserialization constructor, used when the exception is restored from serialized data.
        /// </summary>
        protected HashMatchFailedException(SerializationInfo info, StreamingContext context) : base(info, context) { }


    }
}
/*********************** End of File ************************/
