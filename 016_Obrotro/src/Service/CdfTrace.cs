/*
 * Tags the tracing module name and GUID that Logger's trace uses.
 */
using System.ComponentModel;
using Obrotro.Diagnostics;

namespace Obrotro.Service
{
    [TracingModuleAttribute("GALRETIA_EXE_AppVService", "7962F14C-BAEE-4BB8-83FF-8D057FAB36E2")]
    [RunInstaller(true)]
    public class CdfTrace : TraceModule { }
}
