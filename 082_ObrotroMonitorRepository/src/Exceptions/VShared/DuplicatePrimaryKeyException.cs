/*
 * Defines an exception that only passes an optional message and inner exception to the base
 * Exception, adding no fields or behavior.
 */
using System;

namespace Obrotro.Monitor.Repository.Exceptions.VShared
{
    public class DuplicatePrimaryKeyException : Exception
    {
        public DuplicatePrimaryKeyException() : base() { }
        public DuplicatePrimaryKeyException(string message) : base(message) { }
        public DuplicatePrimaryKeyException(string message, Exception innerException) : base(message, innerException) { }
    }
}
