/*
 * Declares a cloud proxy service as a public server MSI component whose single package file serves
 * both architectures. It supplies two upgrade codes, fixed costs and a resource name, and it needs
 * no other components. It extends the base MSI parameter calculation with one extra property.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    public sealed class CloudProxyServiceComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{A4DBCC7F-5F8F-4093-A18C-0ADF74B1E737}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{9A9E571D-5992-4132-BA3C-FA80F0CD7B08}"; }
        }

        protected override string MsiPath32
        {
            get { return "Obrotro Desktop Delivery Controller\\XaXdCloudProxy.msi"; }
        }

        protected override string MsiPath64
        {
            // This is the same file as MsiPath32, so either architecture installs one package.
            get { return "Obrotro Desktop Delivery Controller\\XaXdCloudProxy.msi"; }
        }

        public CloudProxyServiceComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost { get { return 2.7993600; } }
        public override double ConfigureCost { get { return 1.9213200; } }
        public override double UninstallCost { get { return 1.2602600; } }

        public override string Name
        {
            get { return Obrotro.MetaInstaller.Properties.Resources.ComponentCloudProxyService; }
        }

        protected override void InitializeDependencies()
        {
        }

        protected override void CalculateMsiParameters(MsiParameters msiParams)
        {
            // The base parameters are built first and the PROXY property with value VDA is
            // appended afterwards, so it follows whatever the base added.
            base.CalculateMsiParameters(msiParams);
            msiParams.Append("PROXY", "VDA");
        }
    }
}
