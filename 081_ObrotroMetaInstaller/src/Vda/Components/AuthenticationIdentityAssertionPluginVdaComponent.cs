/*
 * Defines an internal VDA plugin component installed from per-architecture MSI packages, each
 * identified by its own upgrade code. It supplies a display name from resources and fixed install,
 * configure and uninstall cost weights. The VdaMsiComponent base performs the MSI operations from
 * these values. The one prerequisite, the .NET component, is obtained from the
 * InstallationManager.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Vda.Components
{
    internal sealed class AuthenticationIdentityAssertionPluginVdaComponent : VdaMsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{FF9AB4F7-0363-4722-8F67-CE53297D2B57}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{A51288CA-9539-455C-8CFC-6E9CFD1F3BEF}"; }
        }

        protected override string MsiPath32
        {
            get { return @"Virtual Desktop Components\Obrotro.Authentication.IdentityAssertion_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return @"Virtual Desktop Components\Obrotro.Authentication.IdentityAssertion_x64.msi"; }
        }

        public override string Name
        {
            get { return Properties.Resources.ComponentAuthenticationIdentityAssertionPluginVdaPlugin; }
        }

        public override double InstallCost
        {
            get { return 1.45083333333333; }
        }

        public override double ConfigureCost
        {
            get { return 0.00186666666666667; }
        }

        public override double UninstallCost
        {
            get { return 0.912783333333335; }
        }


        public AuthenticationIdentityAssertionPluginVdaComponent(InstallationManager manager) : base(manager) { }

        /// <summary>
        /// Only .NET is required, and no Visual C++ runtime is added. The 64-bit case therefore
        /// adds no extra 32-bit dependency, as some sibling components do.
        /// </summary>
        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(DotNet471Component)));
        }

    }
}
