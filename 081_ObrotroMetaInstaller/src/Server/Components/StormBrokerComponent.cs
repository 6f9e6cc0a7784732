using System.Collections.ObjectModel;
using Obrotro.MetaInstaller.ServerComponents.Components;

namespace Obrotro.MetaInstaller.Server.Components
{
    /// <summary>
    /// Installable .NET RalveVanCloud (Broker) Service
    /// </summary>
    public sealed class StormBrokerComponent : ServerMsiComponent
    {
        #region Constants and Consts
        /// <summary>
        /// Upgrade codes tie this component to its installer packages across versions; changing one
        /// makes an existing install look unrelated and it will not be upgraded.
        /// </summary>
        protected override string UpgradeCode32
        {
            get { return @"{4C35AF97-684D-4B21-8E00-14E2200BDBDC}"; }
        }

        protected override string UpgradeCode64
        {
            get { return @"{DCD61024-BE72-49C9-B21A-D53C641B722B}"; }
        }

        protected override string MsiPath32
        {
            get { return @"Obrotro Desktop Delivery Controller\Broker_Service_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return @"Obrotro Desktop Delivery Controller\Broker_Service_x64.msi"; }
        }

        /// <summary>
        /// Packages with these upgrade codes are removed during install, so older broker packages
        /// do not stay side by side with the new one.
        /// </summary>
        protected override Collection<string> RemoveDuringInstallUpgradeCodes
        {
            get
            {
                return new Collection<string>
                {
                    "{8959D883-EA05-4A92-B0BE-4C52A2ED70E4}",
                    "{EE986812-2485-494D-B210-6F3768AD0A26}",
                    "{F69EF596-80BF-49A5-B74B-8FA2D27A4C4E}"
                };
            }
        }
        #endregion
        #region ctor

        public StormBrokerComponent(InstallationManager manager) : base(manager) {}
        #endregion
        #region Properties


        /// <summary>
        /// Cost (fraction of 30min) to install an instance of this component
        /// </summary>
        public override double InstallCost
        {
            // Costs are in units of thirty minutes, so 6.6328125 is about 199 minutes of estimated
            // install time.
            get { return 6.6328125d; }
        }

        /// <summary>
        /// Cost (fraction of 30min) to configure an instance of this component
        /// </summary>
        public override double ConfigureCost
        {
            get { return 2.1139125d; }
        }

        /// <summary>
        /// Cost (fraction of 30min) to uninstall an instance of this component
        /// </summary>
        public override double UninstallCost
        {
            get { return 1.92882d; }
        }

        /// <summary>
        /// Shared, so the broker is not installed once per group that lists it.
        /// </summary>
        public override bool IsShared
        {
            get { return true; }
        }

        public override string Name
        {
            get { return Properties.Resources.ComponentStormBroker; }
        }
        #endregion

        /// <summary>
        /// Dependencies are added in this order, with the .NET and VC runtimes first because they
        /// are added first.
        /// </summary>
        protected override void InitializeDependencies()
        {
            // common dependencies
            Dependencies.Add(Manager.GetComponent(typeof(Prerequisites.DotNet471Component)));
            Dependencies.Add(Manager.GetComponent(typeof(Prerequisites.VC2017RuntimeComponent)));

            // Only for legacy DDC, not for Ralvevan Cloud
            if (MetaInstallerApplication.ApplicationType !=
                MetaInstallerApplication.MetainstallerApplicationType.RalveVanCloud)
            {
                // SqlLocalDB is only added on a fresh install; an upgrade keeps whatever database
                // setup is already there.
                if (!InstallationEnvironment.Upgrading)
                {
                    Dependencies.Add(Manager.GetComponent(typeof(Prerequisites.SqlLocalDB)));
                }
                Dependencies.Add(Manager.GetComponent(typeof(ConfigurationSyncComponent)));
            }

            // Everybody needs this
            Dependencies.Add(Manager.GetComponent(typeof(Prerequisites.SqlExpressComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(PolicyComponent))); // BrokerService:Deploy/User policies
            Dependencies.Add(Manager.GetComponent(typeof(StormSdkComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(LicensingAdminPowerShellSnapIn)));
            Dependencies.Add(Manager.GetComponent(typeof(UPMSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(AppVComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(HighLevelPowerShellSDKComponent)));
        }

        /// <summary>
        /// Returns the location where the configuration for this Component should reside in the Registry
        /// </summary>
        /// <returns>top level registry path</returns>
        public override string RegistryConfigurationPath()
        {
            return @"Broker\Service";
        }

        /// <summary>
        /// Determines whether the current machine is eligible to install a given component.
        /// </summary>
        /// <returns>True if the component can install on the current machine</returns>
        public override bool CanInstallOnThisMachine()
        {
            // Check if there is another version of the connector meta-installer that is already installed
            var anotherMetaInstallerIsInstalled = false;
            try
            {
                var manager = new InstallationManager(ProductName.Connector);
                var broker = manager.GetComponent<ConnectorMetaInstallerComponent>();
                anotherMetaInstallerIsInstalled = broker.AVersionIsInstalled;
            }
            catch (System.Exception ex)
            {
                Log.TraceErr("Error detecting Any Version of Connector metainstaller: {0}", ex);
            }

            // Do not install a broker if this this is also a DC
            // or if there is already a connector metainstaller installed
            return base.CanInstallOnThisMachine() && !InstallationEnvironment.IsDomainController &&
                   !anotherMetaInstallerIsInstalled;
        }

        /// <summary>
        /// The high availability service is requested only outside the cloud product, matching the
        /// HACONFIGTOOL step in Configure and Remove.
        /// </summary>
        protected override void CalculateMsiParameters(MsiParameters msiParams)
        {
            base.CalculateMsiParameters(msiParams);

            if (MetaInstallerApplication.ApplicationType !=
                MetaInstallerApplication.MetainstallerApplicationType.RalveVanCloud)
                msiParams.Append("INSTALL_HIGH_AVAILABILITY_SERVICE", "1");
        }

        /// <summary>
        /// Both services are stopped before the packages are replaced, so their files are not in
        /// use during the upgrade.
        /// </summary>
        public override void PrepareUpgrade()
        {
            CoreUtilities.StopService("ObrotroBrokerService");
            CoreUtilities.StopService("ObrotroHighAvailabilityService");
        }

        /// <summary>
        /// Configures the component
        /// </summary>
        public override void Configure(InstallationContext context)
        {
            // The base configuration runs first; the high availability configuration follows it
            // and only outside the cloud product.
            base.Configure(context);

            if (MetaInstallerApplication.ApplicationType !=
                MetaInstallerApplication.MetainstallerApplicationType.RalveVanCloud)
                base.Configure(context, "HACONFIGTOOL");
        }

        /// <summary>
        /// The high availability configuration is undone before base removal, while the tool it
        /// uses is still installed.
        /// </summary>
        public override void Remove(InstallationContext context)
        {
            if (MetaInstallerApplication.ApplicationType !=
                MetaInstallerApplication.MetainstallerApplicationType.RalveVanCloud)
                Unconfigure("HACONFIGTOOL");

            base.Remove(context);
        }
    }
}
