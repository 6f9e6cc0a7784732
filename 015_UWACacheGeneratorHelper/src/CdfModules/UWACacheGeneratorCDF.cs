using System.Runtime.CompilerServices;

namespace UWACacheGeneratorHelper.CdfModules
{
    using Obrotro.Diagnostics;
    using System.ComponentModel;

    [TracingModuleAttribute("UWACacheGeneratorHelper", "{6212402B-8EE5-4C72-8A7B-32ED827213E3}")]
    [RunInstaller(true)]
    class CdfModuleUWACacheGeneratorHelper : TraceModule
    { }

    public static class UWACacheGeneratorTracer
    {
        // Initialize a trace, must give the type of the tracing module we have defined above.
        public static Trace Cdf = new Trace(typeof(CdfModuleUWACacheGeneratorHelper));
    }
}
