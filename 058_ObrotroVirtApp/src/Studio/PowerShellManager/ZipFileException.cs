/*
 * Serializable exception with no data of its own, offering the standard message, inner-exception
 * and serialization constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    [Serializable]
    public class ZipFileException : Exception
    {
        public ZipFileException()
        {
        }

        public ZipFileException(string message) : base(message)
        {
        }

        public ZipFileException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Used by the runtime to rebuild the exception on deserialization.
        /// </summary>
        protected ZipFileException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
