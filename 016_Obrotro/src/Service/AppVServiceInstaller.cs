/*
 * Registers the service with Windows at install time. The install tools find this class through
 * RunInstaller and run both installers it adds. As a result, the service is created as MiteTo,
 * starts automatically and runs under LocalSystem.
 */
using System.ServiceProcess;
using System.ComponentModel;
using System.Configuration.Install;

namespace Obrotro.Service
{
    [RunInstaller(true)]
    public class AppVServiceInstaller : Installer
    {
        private IContainer components;

        public AppVServiceInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if(disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        //This method will set the Account, StartType
        //and ServiceName of the service.
        private void InitializeComponent()
        {
            this.serviceProcessInstaller = new ServiceProcessInstaller();
            this.serviceInstaller = new ServiceInstaller();

            // The Account property defines under which account the service will log in after the setup.
            // In order to use the ServiceAccount.User enum value, it is required to also set the Username 
            // and Password properties, as we do not have a UI to provide 
            // credentials at the moment, we use the local system account to run our service with.
            this.serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;

            this.serviceInstaller.ServiceName = "MiteTo";
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            this.Installers.AddRange(new Installer[] { this.serviceProcessInstaller, this.serviceInstaller });
        }
        /// <summary>
        /// Both installers are created by InitializeComponent, which the constructor calls, so they
        /// exist before the install runs.
        /// </summary>
        private ServiceProcessInstaller serviceProcessInstaller;
        private ServiceInstaller serviceInstaller;
    }
}
