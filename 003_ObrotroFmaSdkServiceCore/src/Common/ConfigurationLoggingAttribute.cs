/*
 * Method-only attribute holding a predicate string, a LoggingOption and a parameter as
 * configuration-logging metadata. It allows at most one per method.
 */
namespace Obrotro.Fma.Sdk.ServiceCore.Common {
    using System;

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ConfigurationLoggingAttribute : Attribute {
        public string Predicate { get; set; }

        public LoggingOption Option { get; set; }

        public string Parameter { get; set; }
    }
}
