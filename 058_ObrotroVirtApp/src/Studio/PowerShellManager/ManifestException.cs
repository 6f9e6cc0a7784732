/*
 * A serializable exception with the standard four constructors, the protected one restoring it
 * from serialization data.
 */
using System;
using System.Runtime.Serialization;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    [Serializable]
    public class ManifestException : Exception
    {
        public ManifestException()
        {
        }

        public ManifestException(string message) : base(message)
        {
        }

        public ManifestException(string message, Exception inner) : base(message, inner)
        {
        }

        protected ManifestException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
