/*
 * A serializable exception with the four usual constructors. The protected one rebuilds the
 * exception from serialized data, for example when it crosses an AppDomain boundary.
 */
using System;
using System.Runtime.Serialization;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    [Serializable]
    public class CommunicationException : Exception
    {
        public CommunicationException()
        {
        }

        public CommunicationException(string message) : base(message)
        {
        }

        public CommunicationException(string message, Exception inner) : base(message, inner)
        {
        }

        protected CommunicationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
