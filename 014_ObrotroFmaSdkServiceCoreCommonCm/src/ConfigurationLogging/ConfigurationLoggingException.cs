namespace Obrotro.ConfigurationLogging.Client
{
    using System;

    /// <summary>An operation could not be logged, so it is not made.</summary>
    [Serializable]
    public class ConfigurationLoggingException : Exception
    {
        public ConfigurationLoggingException(string message)
            : base(message)
        {
        }
    }
}
