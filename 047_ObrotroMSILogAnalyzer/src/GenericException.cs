/*
 * Plain exception subclass with the three standard constructors; SelfUpdateChecker throws it when
 * the update download reports an error.
 */
using System;

namespace Obrotro.MSILogAnalyzer
{
    public class GenericException : Exception
    {
        public GenericException() : base() { }
        public GenericException(string message) : base(message) { }
        public GenericException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
