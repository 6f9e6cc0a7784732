using System;

namespace Obrotro.Authentication.UserCredentialServices.Tracing
{
    /// <summary>
    /// Names the settings of a trace module's logs: the log file key, the system log's event source key and
    /// the event source used when that key is not set.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class LoggingSettingsAttribute : Attribute
    {
        public string LogFileKey { get; set; }

        public string EventSourceKey { get; set; }

        public string DefaultEventSourceName { get; set; }
    }
}
