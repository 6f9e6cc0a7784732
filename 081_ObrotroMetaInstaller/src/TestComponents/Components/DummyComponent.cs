namespace Obrotro.MetaInstaller.TestComponents.Components
{
    /// <summary>
    /// A test stub. It always reports itself as not installed, uses the same cost of 2 for install,
    /// configure and uninstall, and does nothing when installed or removed.
    /// </summary>
    public class DummyComponent : InstallableComponent
    {
        public DummyComponent(InstallationManager manager)
            : base(manager)
        {            
        }

        public override string Name
        {
            get { return "Dummy component"; }
        }

        public override bool AlreadyInstalled
        {
            get { return false; }
        }

        public override bool AVersionIsInstalled
        {
            get { return false; }
        }

        public override double InstallCost
        {
            get { return 2; }
        }

        public override double ConfigureCost
        {
            get { return 2; }
        }

        public override double UninstallCost
        {
            get { return 2; }
        }

        protected override void InitializeDependencies()
        {
        }

        public override void Install(InstallationContext context)
        {
        }

        public override void Remove(InstallationContext context)
        {
        }
    }
}
