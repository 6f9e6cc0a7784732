using System;

namespace Obrotro.Monitor.Diagnostics.Exceptions
{
    /// <summary>Raised when a Windows service that the code needs is not running.</summary>
    [Serializable]
    public class ServiceNotRunningException : Exception
    {
        public ServiceNotRunningException(string message) : base(message)
        {
        }
    }
}
