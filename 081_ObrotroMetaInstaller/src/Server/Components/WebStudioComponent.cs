/*
 * Declares the web studio as a server MSI component with upgrade codes, per-architecture package
 * paths, fixed costs and a resource name. It depends on the IIS component and reports itself as
 * shared.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class WebStudioComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{E6051634-FE06-458D-875D-DF4053A12352}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{0251EF13-E339-4BB8-9638-DDE84B497779}"; }
        }
        
        protected override string MsiPath32
        {
            get { return "Obrotro Desktop Delivery Controller\\WebStudio_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return "Obrotro Desktop Delivery Controller\\WebStudio_x64.msi"; }
        }

        public WebStudioComponent(InstallationManager manager)
            : base(manager)
        {
        }

        public override double InstallCost { get { return 2.12664; } }
        /// <summary>
        /// The configure cost is far above this component's install and uninstall costs. In most
        /// other components here, configuration is the smallest of the three.
        /// </summary>
        public override double ConfigureCost { get { return 16.84562; } }
        public override double UninstallCost { get { return 1.1086; } }

        public override string Name
        {
            get { return Properties.Resources.WebStudio; }
        }

        protected override void InitializeDependencies()
        {
            // This uses the generic GetComponent overload rather than the typeof form used by the
            // other components.
            Dependencies.Add(Manager.GetComponent<IisComponent>());
        }

        public override bool IsShared
        {
            get
            {
                return true;
            }
        }
    }
}
