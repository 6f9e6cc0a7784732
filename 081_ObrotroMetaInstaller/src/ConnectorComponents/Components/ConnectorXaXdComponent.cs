namespace Obrotro.MetaInstaller.ConnectorComponents.Components
{
    #region Using

    using System;
    using System.Windows.Forms;
    using Obrotro.MetaInstaller.Exceptions;
    using System.IO;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using Obrotro.MetaInstaller.Server.Components;

    #endregion

    /// <summary>
    /// A server prereq
    /// </summary>
    public sealed class ConnectorXaXdComponent : ServerMsiComponent
    {
        #region Fields

        /// <summary>
        /// Upgrade code for this MSI - aka product code of the package. This determines which package is being installed.
        /// </summary>
        protected override string UpgradeCode64
        {
            get { return "{9A9E571D-5992-4132-BA3C-FA80F0CD7B08}"; }
        }

        protected override string UpgradeCode32
        {
            get { return "{A4DBCC7F-5F8F-4093-A18C-0ADF74B1E737}"; }
        }

        /// <summary>
        /// Location of the MSI installer on disk
        /// </summary>
        protected override string MsiPath64
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\XaXdProxy_x64.msi";
            }
        }

        protected override string MsiPath32
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\XaXdProxy_x86.msi";
            }
        }

        #endregion

        #region Properties

        public override string Name
        {
            get
            {
                return Properties.Resources.ComponentConnectorXaXdProxy;
            }
        }

        /// <summary>
        /// An approximation of how long it takes to install this MSI, used for estimating total install time.
        /// </summary>
        public override double InstallCost
        {
            get
            {
                // These values are from regression testing based on 238 records.
                return 2.01808;
            }
        }

        public override double ConfigureCost
        {
            get
            {
                // These values are from regression testing based on 238 records.
                return 1.8351;
            }
        }

        public override double UninstallCost
        {
            get
            {
                // These values are from regression testing based on 138 records.
                return 1.16042;
            }
        }
        #endregion

        #region Constructor

        public ConnectorXaXdComponent(InstallationManager manager)
            : base(manager)
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Indicates whether or not this installable can be proposed for installation on the currently running OS.
        /// </summary>
        /// <returns></returns>
        public override bool CanInstallOnThisMachine()
        {
            // The component needs a server OS at or above Windows Server 2012 as well as the base
            // checks.
            return base.CanInstallOnThisMachine() && // Must be at ot above the base minimum requirements.
                   CoreUtilities.IsServerOS && // Must be a server operating system
                   !(InstallationEnvironment.OSVersion < OS.WindowsServer2012); // Minimum WinServer2012
        }

        public override bool IsShared
        {
            get
            {
                return true;
            }
        }

        protected override void InitializeDependencies()
        {
            this.Dependencies.Add(this.Manager.GetComponent(typeof(Obrotro.MetaInstaller.Prerequisites.DotNet471Component)));
        }

        /// <summary>
        /// Calculates the command line parameters to the MSI
        /// </summary>
        /// <param name="msiParams">Reference to embed parameters into from base class</param>
        protected override void CalculateMsiParameters(MsiParameters msiParams)
        {
            // PROXY=BROKER is added only for the Connector product and goes ahead of the base
            // parameters.
            if (object.Equals(InstallationEnvironment.Manager.ProductName, ProductName.Connector))
            {
                msiParams.Append("PROXY", "BROKER");
            }
            base.CalculateMsiParameters(msiParams);
        }

        public override string RegistryConfigurationPath()
        {
            return @"XaXdCloudProxy";
        }

        protected override string CalculateConfigCommandLineParams()
        {
            string configSetting = string.Empty;
            configSetting += "/INSTALL ";
            if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.ControllerNames))
            {
                // Join the controller names with commas
                string controllers = string.Empty;
                // Names are split on single spaces, so two spaces in a row leave an empty entry
                // and an extra comma; quotes are removed, for example "a b" gives a,b.
                foreach (string controllername in InstallationEnvironment.UserPrefs.ControllerNames.Split(" ".ToCharArray()))
                {
                    controllers = controllers + controllername.Replace("\"", string.Empty) + ",";
                }
                controllers = controllers.TrimEnd(",".ToCharArray());
                configSetting = configSetting + "/CONTROLLERS:\"" + controllers + "\" ";
            }
            // The port is always passed, even when the user left it unset.
            configSetting = configSetting + "/TRUSTAPIPORTNUMBER:" + InstallationEnvironment.UserPrefs.ConnectorPort + " ";
            if (InstallationEnvironment.UserPrefs.ChangeFirewall)
            {
                configSetting += "/CONFIGUREFIREWALL ";
            }
            configSetting = configSetting + "/LOGFILE \"" + Path.Combine(Log.DefaultLogPath, "XAXDProxy.csv") + "\"";

            return configSetting;
        }
        #endregion
    }
}
