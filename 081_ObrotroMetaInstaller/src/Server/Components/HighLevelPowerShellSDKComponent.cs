/*
 * Declares the high-level PowerShell SDK package as an MSI component that sits on top of most of
 * the other snap-in SDKs. Installing it requires the 32-bit shared management objects
 * prerequisite, plus the 64-bit one on x64 machines. It also requires the StormSdk component and a
 * long list of service SDK components, and it adds the trust service SDK for every application
 * type but one. It skips the incompatible-product check and installs only where the base rule
 * passes on a server or supported workstation OS.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class HighLevelPowerShellSDKComponent : MsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{8BE28B8D-5312-4C24-B262-CAB0D286E793}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{ED307839-B3E2-44AE-AD3A-DF666E3D46D1}"; }
        }

        protected override string MsiPath32
        {
            get { return "Obrotro Desktop Delivery Controller\\XDPoshSnapin_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return "Obrotro Desktop Delivery Controller\\XDPoshSnapin_x64.msi"; }
        }

        public HighLevelPowerShellSDKComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost { get { return 1.89376666666667; } }
        public override double ConfigureCost { get { return 0.00233333333333333; } }
        public override double UninstallCost { get { return 1.73066; } }

        public override string Name
        {
            get { return Properties.Resources.ComponentHighLevelPowerShellSDK; }
        }

        protected override void InitializeDependencies()
        {
            // The 32-bit SMO package is added on every architecture and the 64-bit one only on
            // x64, so an x64 machine gets both.
            Dependencies.Add(Manager.GetComponent(typeof(Smo32Component)));

            if (InstallationEnvironment.IsX64())
            {
                Dependencies.Add(Manager.GetComponent(typeof(Smo64Component)));
            }
            
            Dependencies.Add(Manager.GetComponent(typeof(StormSdkComponent)));

            Dependencies.Add(Manager.GetComponent(typeof(ADIdentityServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(ConfigurationServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(ConfigurationLoggingServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(DesktopUpdateManagerServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(HostingUnitServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(DelegatedAdminServiceSdkComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(UPMSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(MonitoringServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(EnvTestServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(OrchestrationServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(StorefrontServiceSDKComponent)));

            // The trust service SDK is added for every application type except the one compared
            // here; for that type it is left out of the list entirely.
            if (MetaInstallerApplication.ApplicationType != MetaInstallerApplication.MetainstallerApplicationType.RalveVanCloud)
            {
                Dependencies.Add(Manager.GetComponent(typeof(TrustServiceSDKComponent)));
            }
        }

        protected override bool ShouldCheckForIncompatibleProducts
        {
            get { return false; }
        }

        public override bool CanInstallOnThisMachine()
        {
            // The OS test is evaluated only after the base check passes.
            return base.CanInstallOnThisMachine() && (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS);
        }
    }
}
