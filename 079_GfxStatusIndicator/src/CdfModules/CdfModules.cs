using System.ComponentModel;
using System.Configuration.Install;
using Obrotro.Diagnostics;

namespace GfxStatusIndicator.CdfModules
{
    /// <summary>
    /// Defines a tracing module for use with Obrotro' Diagnostics framework.
    /// </summary>
    [TracingModule("GfxSystrayTool",
        "{2ac293d8-5087-4bd4-a01e-e1646896a3d0}")]
    // NOTE: We run the CdfModule class installer as part of any project
    // that includes this file.
    [RunInstaller(true)]
    internal class CdfModuleGfxStatusIndicatorTracer : TraceModule
    {
    }

    /// <summary>
    /// Tracing class for <see cref="CdfModuleGfxStatusIndicatorTracer"/>.
    /// </summary>
    public static class GfxStatusIndicatorTracer
    {
        /// <summary>
        /// This is the single shared trace sink that every class in the tool logs through.
        /// </summary>
        public static Trace Cdf = new Trace(typeof (CdfModuleGfxStatusIndicatorTracer));
    }
}
