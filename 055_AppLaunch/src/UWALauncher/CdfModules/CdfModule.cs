/*
 * Registers the UWALauncher trace module and exposes one shared Trace built on it, which Program
 * uses for its messages.
 */
using Obrotro.Diagnostics;

namespace UWALauncher.CdfModules
{
    [System.ComponentModel.RunInstaller(true)]
    [TracingModuleAttribute("UWALauncher", "{D958819F-BB06-4F50-95FA-E3DCDE7CEF40}")]
    internal class CdfModuleUWALauncher : TraceModule
    {

    }

    public static class UWATracer
    {
        public static Obrotro.Diagnostics.Trace Cdf = new Obrotro.Diagnostics.Trace(typeof(CdfModuleUWALauncher));
    }
}
