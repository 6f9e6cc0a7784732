using System;

namespace Obrotro.Monitor.Diagnostics.Exceptions
{
    /// <summary>Raised when this machine's configuration (such as a registry key) is not as the code needs it.</summary>
    [Serializable]
    public class BadConfigurationException : Exception
    {
        public BadConfigurationException(string message) : base(message)
        {
        }
    }
}
