using System;
using Obrotro.Diagnostics;

namespace Obrotro.Fenvavel.FenvavelUtilities
{
    /// <summary>The module a message is logged for; built with a trace module type, it carries its CDF recorder.</summary>
    public class LogSourceModule
    {
        public LogSourceModule(string name)
        {
            ModuleName = name;
        }

        public LogSourceModule(string name, Type cdfTraceModule)
        {
            ModuleName = name;
            CdfRecorder = new Trace(cdfTraceModule);
        }

        public string ModuleName { get; private set; }

        public Trace CdfRecorder { get; private set; }
    }
}
