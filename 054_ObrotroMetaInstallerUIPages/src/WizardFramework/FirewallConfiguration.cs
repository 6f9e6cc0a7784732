namespace Obrotro.MetaInstaller.WizardFramework.Classes
{
    using System;
    using System.ServiceProcess;
    using NetFwTypeLib;

    /// <summary>
    /// The state of this machine's Windows Firewall that the features page shows: whether it is on, and whether its
    /// service (MpsSvc) runs.
    /// </summary>
    public sealed class FirewallConfiguration : IDisposable
    {
        private INetFwMgr manager = new NetFwMgr();

        public bool IsFirewallEnabled => manager.LocalPolicy.CurrentProfile.FirewallEnabled;

        public bool IsFirewallServiceRunning
        {
            get
            {
                try
                {
                    using (var service = new ServiceController("MpsSvc"))
                    {
                        return service.Status == ServiceControllerStatus.Running;
                    }
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            }
        }

        public void Dispose()
        {
            manager = null;
        }
    }
}
