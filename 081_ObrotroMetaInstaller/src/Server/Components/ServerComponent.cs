namespace Obrotro.MetaInstaller.Server.Components
{
    /// <summary>
    /// Base for non-MSI components that may only be installed on a server operating system.
    /// </summary>
    public abstract class ServerComponent : InstallableComponent
    {
        /// <summary>
        /// Determines whether the operating system supports installing this component.
        /// </summary>
        /// <returns>True if the machine is of the supported OS; false otherwise.</returns>
        public override bool CanInstallOnThisMachine()
        {
            // Both the base checks and a server OS are required; either failing blocks
            // installation.
            return base.CanInstallOnThisMachine() && CoreUtilities.IsServerOS;
        }

        protected ServerComponent(InstallationManager manager)
            : base(manager)
        {
        }
    }
}
