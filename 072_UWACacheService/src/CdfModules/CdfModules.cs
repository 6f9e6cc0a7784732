using Obrotro.Diagnostics;
using System.ComponentModel;

namespace UWACacheService.CdfModules
{
    /// <summary>
    /// UWA cache service tracing module
    /// </summary>

    [TracingModule("UWACacheService", "{3E7FC67D-1F83-49FD-933E-21D9E9738F82}")]
    [RunInstaller(true)]
    class CdfModuleUWACacheService : TraceModule
    {
    }

    /// <summary>
    /// UWA cache service tracer
    /// </summary>
    
    public static class UWATracer
    {
        /// <summary>
        /// A single static tracer shared by every class, bound to the module type so messages are
        /// tagged with its registered identifier.
        /// </summary>
        public static Obrotro.Diagnostics.Trace Cdf = new Obrotro.Diagnostics.Trace(typeof(CdfModuleUWACacheService));
    }
}
