/*
 * A serializable exception with the standard constructors, plus the protected one that rebuilds it
 * from serialization data.
 */
using System;
using System.Runtime.Serialization;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    [Serializable]
    public class InternalException : Exception
    {
        public InternalException()
        {
        }

        public InternalException(string message) : base(message)
        {
        }

        public InternalException(string message, Exception inner) : base(message, inner)
        {
        }

        protected InternalException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
