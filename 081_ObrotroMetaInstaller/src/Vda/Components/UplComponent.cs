/*
 * Describes the Upl package as an optional MSI for 64-bit only: both of its 32-bit members are
 * empty strings. It can install only on virtual worker machines running x64 where the package
 * tested by AVersionOfAppLayeringImgPrepUtilityPresent is absent. It passes ENABLEUPL from
 * preferences except when upgrading an existing install. Two static checks look up other packages
 * by upgrade code.
 */
using System.Linq;
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public class UplComponent : VdaMsiComponent
    {
        public UplComponent(InstallationManager manager) : base(manager)
        {
        }

        protected override string UpgradeCode32 { get { return ""; } }
        protected override string UpgradeCode64 { get { return "{B77B4EE3-5580-4098-8A34-2069CAC99DFA}"; } }
        protected override string MsiPath32 { get { return ""; } }
        protected override string MsiPath64 { get { return "Virtual Desktop Components\\upl_x64.msi"; } }

        public override double InstallCost { get { return 7.781575; } }
        public override double ConfigureCost { get { return 0.00125; } }
        public override double UninstallCost { get { return 4.58955; } }
        public override bool IsOptionalComponent { get { return true; } }

        public override string Name { get { return Properties.Resources.UPLComponentName; } }

        protected override void InitializeDependencies()
        {
        }

        public override bool CanInstallOnThisMachine()
        {
            // A worker OS is any non-server VDA OS, or a server OS when the user chose server VDI.
            // Example: a server OS with IsServerVdi false fails here whatever the other checks
            // return.
            bool isWorkerOS = !CoreUtilities.IsVdaServerOS || InstallationEnvironment.UserPrefs.IsServerVdi;

            // UPL Component could be installed if
            // - OS is x64
            return base.CanInstallOnThisMachine()
                   && isWorkerOS
                   && InstallationEnvironment.UserPrefs.IsVirtualMachine
                   && InstallationEnvironment.IsX64()
                   && !AVersionOfAppLayeringImgPrepUtilityPresent;
        }

        protected override void CalculateMsiParameters(MsiParameters msiParams)
        {
            // On an upgrade over an installed version no ENABLEUPL property is passed at all.
            // Fresh installs always send 1 or 0.
            if (AVersionIsInstalled && InstallationEnvironment.Upgrading)
            {
                return;
            }

            msiParams.Append("ENABLEUPL", InstallationEnvironment.UserPrefs.EnableUpl ? "1" : "0");
        }

        public static bool AVersionOfvDiskPresent
        {
            get
            {
                // The range MsiVersion.Min to MsiVersion.Max accepts any installed version under
                // the given upgrade code, and the check below uses the same range.
                return
                    Msi.IsUpgradeCodeInstalled("{9F62F192-E0FB-4615-A686-BD79D40E8970}",
                                                                MsiVersion.Min, MsiVersion.Max);
            }
        }

        public static bool AVersionOfAppLayeringImgPrepUtilityPresent
        {
            get
            {
                return
                    Msi.IsUpgradeCodeInstalled("{090505F2-AC23-428D-AA7B-BA89021364AF}",
                                                                MsiVersion.Min, MsiVersion.Max);
            }
        }
    }
}
