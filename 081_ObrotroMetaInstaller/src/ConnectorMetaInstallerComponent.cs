/*
 * Builds the installer component for the Connector product. The constructor rejects a null
 * manager, sets ArpNoModify and fills both registry key paths from ProductName.Connector. The cost
 * overrides return fixed values: 7 for install and 0 for configure and uninstall.
 */
using System;

namespace Obrotro.MetaInstaller
{
	public sealed class ConnectorMetaInstallerComponent : MetaInstallerComponent
	{
		public ConnectorMetaInstallerComponent(InstallationManager manager)
		{
			// Throwing here means the constructor never stores a null Manager.
			if (manager == null)
			{
				throw new ArgumentNullException("manager", "An instance of InstallationManager must be specified for this component.");
			}

			ArpNoModify = true;
			Manager = manager;

			ProductRegistryKeyPath = string.Format(@"SOFTWARE\Obrotro\{0}", ProductName.Connector);
			ArpRegistryKeyPath = string.Format(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{0}", ProductName.Connector);
		}

		public override double InstallCost
		{
			get { return 7; }
		}

		public override double ConfigureCost
		{
			get { return 0; }
		}

		public override double UninstallCost
		{
			get { return 0; }
		}
	}
}
