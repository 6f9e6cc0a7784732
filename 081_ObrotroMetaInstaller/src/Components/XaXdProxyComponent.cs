/*
 * A shared MSI component with separate upgrade codes and packages per architecture, depending on
 * DotNet471Component and TrustServiceComponent. It builds its MSI properties and its configuration
 * command line from the user's preferences.
 */
using Obrotro.MetaInstaller.Prerequisites;
using System;
using System.IO;
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.Server.Components;

namespace Obrotro.MetaInstaller.Components
{
    internal sealed class XAXDProxyComponent : MsiComponent
    {
        protected override string UpgradeCode32
        { get { return "{A4DBCC7F-5F8F-4093-A18C-0ADF74B1E737}"; } }

        protected override string UpgradeCode64
        { get { return "{9A9E571D-5992-4132-BA3C-FA80F0CD7B08}"; } }

        protected override string MsiPath32
        { get { return @"Obrotro Desktop Delivery Controller\xaxdproxy_x86.msi"; } }

        protected override string MsiPath64
        { get { return @"Obrotro Desktop Delivery Controller\xaxdproxy_x64.msi"; } }

        public XAXDProxyComponent(InstallationManager manager) : base(manager) { }

        public override double InstallCost { get { return 12.0698333333333; } }
        public override double ConfigureCost { get { return 0.000966666666666667; } }
        public override double UninstallCost { get { return 1.16042; } }

        public override string Name { get { return Resources.ComponentXAXDProxyService; } }

        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(DotNet471Component)));
            Dependencies.Add(Manager.GetComponent(typeof(TrustServiceComponent)));
        }

        public override bool IsShared
        {
            get { return true; }
        }

        /// <summary>
        /// PROXY=VDA is added only for the Server product. INSTALLDIR is the chosen install
        /// directory plus a XaXdCloudProxy subfolder, so C:\Apps gives C:\Apps\XaXdCloudProxy.
        /// INSTALLDIR is omitted when no directory is chosen.
        /// </summary>
        protected override void CalculateMsiParameters(MsiParameters msiParams)
        {
            if (Equals(InstallationEnvironment.Manager.ProductName, ProductName.Server))
            {
                msiParams.Append("PROXY", "VDA");
            }

            if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.InstallDirectory))
            {
                string installDir = InstallationEnvironment.UserPrefs.InstallDirectory + "\\XaXdCloudProxy";
                msiParams.Append("INSTALLDIR", installDir);
            }
            base.CalculateMsiParameters(msiParams);
        }

        public override string RegistryConfigurationPath()
        {
            return "XaXdCloudProxy";
        }

        /// <summary>
        /// For port 443 with firewall changes on, this builds: /INSTALL /TRUSTAPIPORTNUMBER:443
        /// /CONFIGUREFIREWALL /LOGFILE "&lt;DefaultLogPath&gt;\XAXDProxy.csv". Each option ends
        /// with a space so the next one can be appended directly.
        /// </summary>
        protected override string CalculateConfigCommandLineParams()
        {
            String result = String.Empty;
            result += "/INSTALL ";
            result += "/TRUSTAPIPORTNUMBER:" + InstallationEnvironment.UserPrefs.ConnectorPort + " ";
            if (InstallationEnvironment.UserPrefs.ChangeFirewall)
                result += "/CONFIGUREFIREWALL ";

            result += "/LOGFILE " + "\"" + Path.Combine(Log.DefaultLogPath, "XAXDProxy.csv") + "\"";

            return result;
        }

        /// <summary>
        /// Stops the XaXdCloudProxy service, the same name RegistryConfigurationPath returns,
        /// before an upgrade.
        /// </summary>
        public override void PrepareUpgrade()
        {
            CoreUtilities.StopService("XaXdCloudProxy");
        }
    }
}
