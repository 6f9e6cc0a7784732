namespace Obrotro.MetaInstaller.ConnectorComponents.Components
{
    #region Using

    using System;
    using System.Windows.Forms;
    using Obrotro.MetaInstaller.Exceptions;
    using Obrotro.MetaInstaller.Prerequisites;
    using Obrotro.MetaInstaller.ServerComponents.Components;
    using Obrotro.MetaInstaller.Server.Components;

    #endregion
    
    /// <summary>
    /// Component that represents the Obrotro Broker Service.
    /// </summary>
    sealed class HighAvailabilityComponent : ServerMsiComponent
    {
        #region Fields

        /// <summary>
        /// Product code for this MSI.
        /// </summary>
        protected override string UpgradeCode32
        {
            get { return "{4C35AF97-684D-4B21-8E00-14E2200BDBDC}"; }
        }

        /// <summary>
        /// Product code for this MSI.
        /// </summary>
        protected override string UpgradeCode64
        {
            get { return "{DCD61024-BE72-49C9-B21A-D53C641B722B}"; }
        }

        /// <summary>
        /// Location of the MSI installer on disk
        /// </summary>
        protected override string MsiPath32
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\Broker_Service_x86.msi";
            }
        }

        protected override string MsiPath64
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\Broker_Service_x64.msi";
            }
        }

        #endregion

        #region Constructor

        public HighAvailabilityComponent(InstallationManager manager) : base(manager) { }

        #endregion

        #region Properties

        /// <summary>
        /// An approximation of how long it takes to install this MSI, used for estimating total install time.
        /// </summary>
        public override double InstallCost
        {
            get
            {
                // These values are from regression testing based on 595 records.
                return 6.6328125;
            }
        }

        public override double ConfigureCost
        {
            get
            {
                // These values are from regression testing based on 296 records.
                return 2.1139125;
            }
        }

        public override double UninstallCost
        {
            get
            {
                // These values are from regression testing based on 201 records.
                return 1.92882;
            }
        }

        public override bool IsShared
        {
            get
            {
                return true;
            }
        }

        public override string Name
        {
            get
            {
                return Properties.Resources.ComponentHighAvailabilityService;
            }
        }
        #endregion

        #region Methods

        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(DotNet471Component)));
            
            Dependencies.Add(this.Manager.GetComponent(typeof(VC2017RuntimeComponent)));
            // The HA service itself does not depend on SQL Local DB, other than for testing of the product.
            Dependencies.Add(this.Manager.GetComponent(typeof(SqlLocalDB)));

            // The High Availability service needs to host these services so we add them a dependencies:
            Dependencies.Add(this.Manager.GetComponent(typeof(Obrotro.MetaInstaller.ServerComponents.Components.ConfigurationSyncComponent)));
            Dependencies.Add(this.Manager.GetComponent(typeof(Obrotro.MetaInstaller.Server.Components.ConfigurationServiceSDKComponent)));
            Dependencies.Add(this.Manager.GetComponent(typeof(Obrotro.MetaInstaller.Server.Components.StormSdkComponent)));
        }

        public override string RegistryConfigurationPath()
        {
            return @"Broker\Service";
        }

        public override bool CanInstallOnThisMachine()
        {
            // If detection throws, this stays false, so the service can still be offered.
            bool serverAVersionIsInstalled = false;

            // During controller metainstallers, do not install Obrotro Broker Service (CBS). This is to ensure no SQL usage (CBS is SQL-less).
            try
            {
                if (InstallationEnvironment.Manager != null)
                {
                    // Having any version of the server installer blocks this service, which keeps
                    // SQL out of controller installs.
                    serverAVersionIsInstalled = InstallationEnvironment.Manager.GetComponent<ServerMetaInstallerComponent>().AVersionIsInstalled;
                }
            }
            catch(Exception ex)
            {
                // Ignore any exception while trying to silently detect Any version of Server metainstaller. 
                // Just log the exception and avoid failing meta-installer.
                Log.TraceErr("Error detecting Any Version of Server metainstaller: {0}", ex);
            }

            // Call into the base class to make sure that all of the basic requirements are 
            // met. Then add additional checking specifically for this component.
            return base.CanInstallOnThisMachine() && !serverAVersionIsInstalled;
        }

        protected override void CalculateMsiParameters(MsiParameters msiParams)
        {
            // Call into the base class to calculate the common parameters.
            base.CalculateMsiParameters(msiParams);
            // These go after the base parameters, which makes this one MSI install the HA service
            // and not the broker.
            msiParams.Append("INSTALL_HIGH_AVAILABILITY_SERVICE", "1");
            msiParams.Append("INSTALL_BROKER_SERVICE", "0");
        }

        public override void Configure(InstallationContext context)
        {
            // Call into the base class to invoke the configuration tool.
            base.Configure(context, "HACONFIGTOOL");
        }

        public override void Remove(InstallationContext context)
        {
            // The tool settings are undone before the MSI is removed, while the tool is still
            // installed.
            Unconfigure("HACONFIGTOOL");
            RemoveWithoutUnconfigure(context);
        }
        #endregion
    }
}
