/*
 * A serializable exception with the usual constructors. The protected one restores an instance
 * from serialized state, for example across an AppDomain.
 */
using System;
using System.Runtime.Serialization;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    [Serializable]
    public class InvalidConfigFileException : Exception
    {
        public InvalidConfigFileException()
        {
        }

        public InvalidConfigFileException(string message) : base(message)
        {
        }

        public InvalidConfigFileException(string message, Exception inner) : base(message, inner)
        {
        }

        protected InvalidConfigFileException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
