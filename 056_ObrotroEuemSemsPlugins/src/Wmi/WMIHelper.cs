using System.Management.Instrumentation;

namespace Obrotro.Euem.Sems.Plugins.Wmi
{
    /// <summary>
    /// Fires the plug-in's WMI events through WMI.
    /// </summary>
    public class WMIHelper : IWMIEventLauncher
    {
        public void Fire(Obrotro_Euem_Updated updated)
        {
            Instrumentation.Fire(updated);
        }
    }
}
