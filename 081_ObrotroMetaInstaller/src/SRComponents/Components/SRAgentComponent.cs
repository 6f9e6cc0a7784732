/*
 * Describes the session recording agent MSI, which has separate 32-bit and 64-bit packages and
 * upgrade codes. It depends on .NET 4.7.1 and MSMQ components. It forwards optional server name,
 * protocol and port preferences as MSI properties before the base parameters are added. It can be
 * installed only when the base checks pass, the OS is supported and
 * VdaHelper.IsAvengersOrNewerVdaInstalled is true.
 */
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.SRComponents.Components
{
    public sealed class SRAgentComponent : MsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return @"{9AB2CBDC-2DBE-4D5B-9B57-4643D4E03888}"; }
        }

        protected override string UpgradeCode64
        {
            get { return @"{29F32DAC-69D3-433E-AE8C-F53F0B9F3540}"; }
        }

        protected override string MsiPath32
        {
            get { return @"Session Recording\SessionRecordingAgent.msi"; }
        }

        protected override string MsiPath64
        {
            get { return @"Session Recording\SessionRecordingAgentX64.msi"; }
        }

        public override string Name
        {
            get { return Resources.ComponentSRAgent; }
        }

        public override double InstallCost
        {
            get { return 14.5687; }
        }

        public override double ConfigureCost
        {
            get { return 0; }
        }

        public override double UninstallCost
        {
            get { return 131.5511; }
        }

        public SRAgentComponent(InstallationManager manager)
            : base(manager)
        { }

        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(DotNet471Component)));
            Dependencies.Add(Manager.GetComponent(typeof(MsmqComponent)));
        }

        protected override void CalculateMsiParameters(MsiParameters msiParams)
        {
            // A null or empty preference is skipped, so that property is not appended at all. Each
            // of the three settings is handled this way on its own, so any subset of them may be
            // sent.
            if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.SRServerNameForAgent))
            {
                msiParams.Append("SESSIONRECORDINGSERVERNAME", InstallationEnvironment.UserPrefs.SRServerNameForAgent);
            }

            if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.SRProtocolForAgent))
            {
                msiParams.Append("SESSIONRECORDINGBROKERPROTOCOL", InstallationEnvironment.UserPrefs.SRProtocolForAgent);
            }

            if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.SRPortForAgent))
            {
                msiParams.Append("SESSIONRECORDINGBROKERPORT", InstallationEnvironment.UserPrefs.SRPortForAgent);
            }
            // This component's properties are appended before base.CalculateMsiParameters adds its
            // own to the same msiParams.
            base.CalculateMsiParameters(msiParams);
        }

        public override bool CanInstallOnThisMachine()
        {
            // The checks are evaluated left to right and stop at the first false. The VDA check
            // runs only after the base and OS checks have passed.
            return base.CanInstallOnThisMachine() && InstallationEnvironment.IsSupportedOS && VdaHelper.IsAvengersOrNewerVdaInstalled;
        }
    }
}
