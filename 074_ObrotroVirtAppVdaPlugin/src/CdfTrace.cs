using Obrotro.Diagnostics;
using System.ComponentModel;

namespace Obrotro.VirtApp.Vda.Plugin
{
    /// <summary>
    /// Obrotro Trace class
    /// </summary>
    [TracingModule("Galretia_DLL_VirtAppPlugin", "72E2B16B-E99A-486C-AD1E-3B52A00E48BF")]
    [RunInstaller(true)]
    public class CdfTrace : TraceModule
    {
    }
}
