using System;
using Microsoft.Win32;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Obrotro RemotePC Component: Handles settings specific to Virtual Desktop Agent.
    /// </summary>
    public sealed class RemotePCMetaInstallerComponent : MetaInstallerComponent
    {
        #region .ctor

        /// <summary>
        /// Parameterized Constructor to allow the creator of this to specify which InstallationManager is paired with this component.
        /// </summary>
        /// <param name="manager">The InstallationManager paired with this component.</param>
        public RemotePCMetaInstallerComponent(InstallationManager manager)
        {
            // Registry paths are fixed at construction from the VDA product name, so this
            // component reads the VDA product's keys.
            if (manager == null)
            {
                throw new ArgumentNullException("manager", "An instance of InstallationManager must be specified for this component.");
            }

            Manager = manager;
            ProductRegistryKeyPath = @"SOFTWARE\Obrotro\" + ProductName.Vda;
            ArpRegistryKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + ProductName.Vda;
        }
        #endregion

        #region Overrides of MetaInstallerComponent


        /// <summary>
        /// The cost to install this component corresponds to the value established after measuring several installations of
        /// this product. Again, because this installer is intended to be run from the product's media (e.g. CD-ROM), the
        /// installation cost of this component will compare a lot higher to other meta-installers that provide downloading
        /// functionality (e.g. Sky-Sploits, etc.).
        /// </summary>
        public override double InstallCost
        {
            // Relative weights compared with other components' costs, not time units. Only the
            // ratios between them matter.
            get { return 1.69804444444444; }
        }

        public override double ConfigureCost
        {
            get { return 0.241466666666667; }
        }

        public override double UninstallCost
        {
            get { return 0; }
        }

        #endregion
    }
}
