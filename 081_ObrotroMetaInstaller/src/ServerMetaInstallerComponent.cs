/*
 * Installer component for the server product. It requires an InstallationManager, derives its
 * product and ARP registry key paths from ProductName.Server's key string, and reports fixed cost
 * values for install, configure and uninstall.
 */
using Microsoft.Win32;

namespace Obrotro.MetaInstaller
{
	using System;
	using System.Security.Principal;
	using System.Windows.Threading;
	using Exceptions;

	public sealed class ServerMetaInstallerComponent : MetaInstallerComponent
	{

		/// <summary>
		/// A null manager throws ArgumentNullException before any property is set.
		/// </summary>
		public ServerMetaInstallerComponent(InstallationManager manager)
		{
			if (manager == null)
			{
				throw new ArgumentNullException("manager", "An instance of InstallationManager must be specified for this component.");
			}

			Manager = manager;
            ProductRegistryKeyPath = @"SOFTWARE\Obrotro\" + ProductName.Server.ToString();
            ArpRegistryKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + ProductName.Server.ToString();
        }

        public override double InstallCost
        {
            get { return 1.8702; }
        }

        public override double ConfigureCost
        {
            get { return 0.000714285714285714; }
        }

        public override double UninstallCost
        {
            get { return (0.0); }
        }
        /// <summary>
        /// Returns the same path as ArpRegistryKeyPath, the Windows Uninstall key followed by the
        /// server's key string.
        /// </summary>
        public string ServerMiarpKeyPath
        {
            get
            {
                return ArpRegistryKeyPath;
            }
        }

	}
}
