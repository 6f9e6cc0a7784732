/*
 * Defines the LICENSESERVER group. It reports four TCP ports and contains only the license server
 * component, obtained from the installation manager when components are initialized.
 */
using System.Collections.Generic;
using Obrotro.MetaInstaller.Components;
using Obrotro.MetaInstaller.Server.Components;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Server.ComponentGroups
{
    public sealed class LicenseServerComponentGroup : InstallableComponentGroup
    {
        public const string CommandLineString = "LICENSESERVER";

        public override string CommandLineName
        {
            get { return CommandLineString; }
        }

        /// <summary>
        /// The ports are kept in the listed order: 7279, 27000, 8083, 8082. TcpPorts returns this
        /// list itself, not a copy.
        /// </summary>
        private readonly List<string> tcpPorts = new List<string> { @"7279", @"27000", @"8083", @"8082" };

        public LicenseServerComponentGroup(InstallationManager manager)
            : base(Resources.ComponentGroupLicenseServer, Resources.ComponentGroupLicenseServerHotkey, Resources.ComponentGroupLicenseServerDescription, manager)
        {
        }

        public override IList<string> TcpPorts
        {
            get { return tcpPorts; }
        }

        protected override void InitializeComponents()
        {
            Components.Add(Manager.GetComponent(typeof(LicenseServerComponent)));
        }
    }
}
