using System;

namespace Obrotro.Ica.Tools
{
    /// <summary>A switch was given where the chosen execution mode does not allow it.</summary>
    public class InvalidParamUsageException : ArgumentException
    {
        public InvalidParamUsageException(string paramName, string message)
            : base(message, paramName)
        {
        }
    }
}
