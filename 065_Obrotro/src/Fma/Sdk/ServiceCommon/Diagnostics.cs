/*
 * Declares a trace module installer registered under a module name and identifier, and the Splunk
 * trace module built on it, which other code uses to emit traces.
 */
namespace Obrotro.Fma.Sdk.ServiceCommon
{
    using Obrotro.Diagnostics.Tracing;

    [TraceModule("FmaServiceRegistration", "8ec9c153-2fd8-526e-b50f-6895a30b8317")]
    public sealed class SplunkTraceModuleInstaller : TraceModuleInstaller
    {
        public SplunkTraceModuleInstaller()
            : base()
        {
        }
    }

    public sealed class Splunk : TraceModule<SplunkTraceModuleInstaller>
    {
        public Splunk()
            : base() { }
    }
}
