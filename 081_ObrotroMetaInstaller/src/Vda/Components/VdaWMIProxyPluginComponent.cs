/*
 * Describes the VDA WMI proxy plugin MSI, with separate x86 and x64 upgrade codes and package
 * paths, a localized name and fixed costs. DotNet471Component is its one prerequisite, and the
 * VdaMsiComponent base allows installation only on a VDA desktop or server operating system. The
 * class is internal to its assembly.
 */
namespace Obrotro.MetaInstaller.Vda.Components
{
    internal sealed class VdaWMIProxyPluginComponent : VdaMsiComponent
    {
        #region Properties

        protected override string UpgradeCode32 { get { return "{82BFDA88-5D3E-4F50-A93C-2ABBF3E60B32}"; } }

        protected override string UpgradeCode64 { get { return "{0C855D61-35B1-4152-9B6C-B033C5DFBE31}"; } }

        protected override string MsiPath32 { get { return @"Virtual Desktop Components\WMIProxy_x86.msi"; } }

        protected override string MsiPath64 { get { return @"Virtual Desktop Components\WMIProxy_x64.msi"; } }

        public override string Name
        {
            get { return Properties.Resources.ComponentVdaWMIProxyPlugin; }
        }

        public override double InstallCost { get { return 0.6529625; } }

        public override double ConfigureCost { get { return 0.00075; } }

        public override double UninstallCost { get { return 3.2216; } }

        #endregion

        public VdaWMIProxyPluginComponent(InstallationManager manager)
            : base(manager)
        {
        }

        /// <summary>
        /// The prerequisite is obtained through the manager, not created here.
        /// </summary>
        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(Prerequisites.DotNet471Component)));
        }
    }
}
