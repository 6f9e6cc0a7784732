namespace Obrotro.Euem.Sems.Plugins.Wmi
{
    /// <summary>
    /// Fires the plug-in's WMI events.
    /// </summary>
    public interface IWMIEventLauncher
    {
        void Fire(Obrotro_Euem_Updated updated);
    }
}
