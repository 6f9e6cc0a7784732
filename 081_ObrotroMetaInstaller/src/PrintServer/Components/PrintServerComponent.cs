/*
 * Installs the print server MSI and runs a configuration tool pass before the MSI install. Both
 * architectures use the same upgrade code and the x64 MSI path, so a 32-bit request resolves to
 * the x64 package. Dependencies are the VC 2017 runtime, plus its 32-bit variant on x64 machines,
 * and a printing server role component. Installation is limited to three server OS versions that
 * must also pass the base checks.
 */
using Obrotro.MetaInstaller.Components;
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.PrintServer.Components
{
    public class PrintServerComponent : MsiComponent
    {
        protected override string UpgradeCode32 { get { return UpgradeCode64; } }
        protected override string UpgradeCode64 { get { return @"{C6B77583-0ED3-4E64-B9EF-19AFB65A5CEE}"; } }
        protected override string MsiPath32 { get { return MsiPath64; } }
        protected override string MsiPath64 { get { return @"Universal Print Server\UpsServer_x64.msi"; } }

        public override double InstallCost
        {
            get { return 8.6423; }
        }

        public override double ConfigureCost
        {
            get { return 0; }
        }

        public override double UninstallCost
        {
            get { return 0; }
        }




        public PrintServerComponent(InstallationManager manager) : base(manager)
        {
        }

        public override string Name { get { return Properties.Resources.ComponentPrintServer; } }

        protected override void InitializeDependencies()
        {
            //if x64, then just quietly install the 32 bit version of the prereq. 
            if (InstallationEnvironment.IsX64())
            {
                // On x64 both the 32-bit and the native runtime are added. On other machines only
                // the component below is added.
                Dependencies.Add(Manager.GetComponent(typeof(VC2017RuntimeComponent32)));
            }

            Dependencies.Add(Manager.GetComponent(typeof(VC2017RuntimeComponent)));

            Dependencies.Add(Manager.GetComponent(typeof(PrintingServerRoleComponent)));
        }

        protected override bool CallPipcDuringUpgrade
        {
            get { return true; }
        }

        public override void Install(InstallationContext context)
        {
            // Configure runs first, so the tool is called with the printer-port preference before
            // base.Install starts the MSI.
            Configure(context);
            base.Install(context);
        }

        public override void Configure(InstallationContext context)
        {
            Log.TraceMsg("Entering Pre-Configure() for UPS Server.");

            // Each fragment ends with a space so the switches stay separate when joined. For
            // example, with the preference on the tool gets "/ExecutionMode:ConfigureUpsServer
            // /ENABLE_UPSSERVER_PORT:TRUE ".
            string arguments = @"/ExecutionMode:ConfigureUpsServer ";
            if (InstallationEnvironment.UserPrefs.ConfigureUpsServerPrinterPorts)
            {
                arguments += @"/ENABLE_UPSSERVER_PORT:TRUE ";
            }
            else
            {
                arguments += @"/ENABLE_UPSSERVER_PORT:FALSE ";
            }
            ConfigUtilities.ExecuteIcaConfigurationTool(arguments, false);
        }

        public override bool CanInstallOnThisMachine()
        {
            //Only Supported OSes make sense in the context of these components
            OS os = InstallationEnvironment.OSVersion;
            // Any OS not listed, including later server releases, fails here. Because &&
            // short-circuits, base.CanInstallOnThisMachine is not called in that case.
            bool isSupportedOs = (os == OS.WindowsServer2012R2 || os == OS.WindowsServer2016 || os == OS.WindowsServer2019);

            return (isSupportedOs && base.CanInstallOnThisMachine());
        }
    }
}
