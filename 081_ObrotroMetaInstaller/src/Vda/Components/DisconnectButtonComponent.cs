/*
 * Describes the disconnect button as a VDA MSI component with separate x86 and x64 packages under
 * Virtual Desktop Components. One upgrade code serves both bitnesses. The only dependency it
 * registers is DotNet471Component, fetched from the manager by type.
 */
namespace Obrotro.MetaInstaller.Vda.Components
{
    using Obrotro.MetaInstaller.Prerequisites;
    
    public sealed class DisconnectButtonComponent : VdaMsiComponent
    {
        protected override string UpgradeCode32 { get { return "{8B2A71EC-26E8-4479-9FD6-981977A00531}"; } }
        /// <summary>
        /// Returning UpgradeCode32 gives both packages one shared upgrade code.
        /// </summary>
        protected override string UpgradeCode64 { get { return UpgradeCode32; } }
        protected override string MsiPath32 { get { return "Virtual Desktop Components\\DiscButtonInstaller_x86.msi"; } }
        protected override string MsiPath64 { get { return "Virtual Desktop Components\\DiscButtonInstaller_x64.msi"; } }

        public override string Name { get { return Properties.Resources.ComponentDisconnectButton; } }

        public override double InstallCost { get { return 3.25; } }
        public override double ConfigureCost { get { return 0.00186666666666667; } }
        public override double UninstallCost { get { return 0.95332; } }

        public DisconnectButtonComponent(InstallationManager manager) : base(manager)
        {
        }

        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(DotNet471Component)));
        }
    }
}
