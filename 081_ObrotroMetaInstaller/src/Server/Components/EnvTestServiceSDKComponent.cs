/*
 * Describes the EnvTest PowerShell snap-in package to the MsiComponent base, with per-bitness
 * upgrade codes and MSI paths, constant costs and a display name. It declares no dependencies and
 * installs only on server or supported workstation operating systems. It does not override
 * ShouldCheckForIncompatibleProducts, so the base default applies.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class EnvTestServiceSDKComponent : MsiComponent
    {
        protected override string UpgradeCode32
        {
            get
            {
                return "{CFDE3D62-0548-1475-E79B-7F0B1D4289C5}";
            }
        }

        protected override string UpgradeCode64
        {
            get
            {
                return "{0A779E43-963E-F042-B44F-01ED0387FC4E}";
            }
        }

        protected override string MsiPath32
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\EnvTest_PowershellSnapIn_x86.msi";
            }
        }

        protected override string MsiPath64
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\EnvTest_PowershellSnapIn_x64.msi";
            }
        }

        public EnvTestServiceSDKComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get
            {
                return 1.0409999999999999;
            }
        }

        public override double ConfigureCost
        {
            get
            {
                return 0.0016666666666666668;
            }
        }

        public override double UninstallCost
        {
            get
            {
                return 0.64959999999999996;
            }
        }

        public override string Name
        {
            get
            {
                return Properties.Resources.ComponentEnvTestServiceSDK;
            }
        }

        /// <summary>
        /// Empty body: this snap-in adds no prerequisites.
        /// </summary>
        protected override void InitializeDependencies()
        {
        }

        /// <summary>
        /// The base check is evaluated first. The server and workstation flags matter only when it
        /// returns true.
        /// </summary>
        public override bool CanInstallOnThisMachine()
        {
            // cannot be installed on LTSR OS
            return base.CanInstallOnThisMachine() && (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS);
        }
    }
}
