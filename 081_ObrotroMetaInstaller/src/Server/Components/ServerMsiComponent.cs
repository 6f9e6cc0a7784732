namespace Obrotro.MetaInstaller.Server.Components
{
    /// <summary>
    /// Base for MSI components restricted to server operating systems.
    /// </summary>
    public abstract class ServerMsiComponent : MsiComponent
    {
        /// <summary>
        /// Determines whether the operating system supports installing this component.
        /// </summary>
        /// <returns>True if the machine is of the supported OS; false otherwise.</returns>
        public override bool CanInstallOnThisMachine()
        {
            // The server OS test runs first, so the base checks are skipped on a workstation.
            return CoreUtilities.IsServerOS && base.CanInstallOnThisMachine();
        }

        protected ServerMsiComponent(InstallationManager manager)
            : base(manager)
        {
        }
    }
}
