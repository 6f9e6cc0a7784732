/*
 * Registers the executable with the service control manager when it is installed through an
 * installer tool. It is set up as the automatically started service ObrotroUWACacheService,
 * running under LocalSystem.
 */
using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;

namespace UWACacheService
{
    [RunInstaller(true)]
    public class WindowsServiceInstaller : Installer
    {
        /// <summary>
        /// Public Constructor for WindowsServiceInstaller.
        /// </summary>
        public WindowsServiceInstaller()
        {
            var processInstaller = new ServiceProcessInstaller();
            var serviceInstaller = new ServiceInstaller();

            //set the privileges
            processInstaller.Account = ServiceAccount.LocalSystem;
            // LocalSystem is a built-in account, so no user name or password is supplied.
            processInstaller.Username = null;
            processInstaller.Password = null;

            serviceInstaller.DisplayName = "Obrotro UWA Cache Service";
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            // The key name the service control manager uses; DisplayName is only the text shown in
            // service lists.
            serviceInstaller.ServiceName = "ObrotroUWACacheService";
            this.Installers.Add(processInstaller);
            this.Installers.Add(serviceInstaller);
        }
    }
}
