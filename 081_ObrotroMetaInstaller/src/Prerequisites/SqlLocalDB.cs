/*
 * Describes the SQL LocalDB prerequisite as an MSI component for the PrerequisiteMsiComponent
 * base, which carries out the install. It supplies package paths, upgrade codes, cost weights and
 * one extra MSI property. Only the 64-bit package is ever resolved: MsiPath returns a full path on
 * x64 and an empty string on any other machine. The component depends on the .NET 4.7.1 component
 * and lists one older LocalDB upgrade code for removal during install.
 */
using System.Collections.ObjectModel;
using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.ComponentBase;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Properties;
using Microsoft.Win32;

namespace Obrotro.MetaInstaller.Prerequisites
{
    public sealed class SqlLocalDB : PrerequisiteMsiComponent
    {
        #region Constants
        /// <summary>
        /// The single entry returned by RemoveDuringInstallUpgradeCodes below.
        /// </summary>
        private const string SqlLocalDb2014UpgradeCode64 = @"{AF3B1476-4A84-4C69-851C-7AE1F8D86D9D}";
        #endregion

        #region Properties
        protected override string MsiPath64
        {
            get { return @"Support\SQLLocalDB\SqlLocalDB.msi"; }
        }

        protected override string MsiPath32
        {
            get { return @"Support\SQLLocalDB\x86\SqlLocalDB.msi"; }
        }

        protected override string UpgradeCode64
        {
            get { return @"{2FB0EAA0-4D14-47B4-B12E-6E83D98C21D5}"; }
        }

        protected override string UpgradeCode32
        {
            // No 32-bit upgrade code is given, which matches MsiPath never resolving the x86
            // package path.
            get { return null; }
        }

        protected override bool HideFromArp
        {
            get { return false; } // Display SQLLocalDB in Control Panel -> Uninstall or change a program
        }

        public override string Name
        {
            get { return Resources.ComponentSqlLocalDB; }
        }

        public override double InstallCost
        {
            get { return 0.8; }
        }

        public override double ConfigureCost
        {
            get { return 0.008; }
        }

        public override double UninstallCost
        {
            get { return 0.8; }
        }


        public override bool IsPrerequisite
        {
            get { return true; }
        }
        #endregion

        #region Methods
        public SqlLocalDB (InstallationManager manager)
            : base(manager)
        {
        }

        protected override void CalculateMsiParameters(MsiParameters msiParams)
        {
            // Keeps every parameter the base computes and adds the license-acceptance property on
            // top, so an unattended MSI run does not stop at the license terms.
            base.CalculateMsiParameters(msiParams);

            msiParams.Append("IACCEPTSQLLOCALDBLICENSETERMS","YES");
        }

        protected override string MsiPath
        {
            get {
                // On a non-x64 machine the result is string.Empty, so MsiPath32 is declared but
                // never read by this getter.
                if (InstallationEnvironment.IsX64())
                {
                    return CoreUtilities.GetPrereqFullPath(MsiPath64);
                }
                return string.Empty;
            }
        }

        protected override void InitializeDependencies()
        {
            // The dependency is whatever instance the manager returns for the DotNet471Component
            // type.
            this.Dependencies.Add(this.Manager.GetComponent(typeof(DotNet471Component)));
        }

        /// <summary>
        /// Method to return a collection of upgrade codes. The codes are removed during the install process.
        /// </summary>
        protected override Collection<string> RemoveDuringInstallUpgradeCodes
        {
            get
            {
                // A new collection is built on each read, so callers cannot change the list for
                // later reads.
                return new Collection<string>()
                {
                    SqlLocalDb2014UpgradeCode64
                };
            }
        }
        #endregion
    }
}
