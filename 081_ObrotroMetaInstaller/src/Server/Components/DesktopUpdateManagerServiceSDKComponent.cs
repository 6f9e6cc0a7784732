/*
 * Describes the PowerShell snap-in package for the MachineCreation service to the MsiComponent
 * base. It supplies per-bitness upgrade codes and MSI paths, constant costs and a display name.
 * Unlike the other snap-ins here, it names two older upgrade codes per bitness. It has no
 * dependencies, skips the incompatible-product check and installs only on server or supported
 * workstation operating systems.
 */
using System.Collections.ObjectModel;

namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class DesktopUpdateManagerServiceSDKComponent : MsiComponent
    {
        protected override string UpgradeCode32
        {
            get
            {
                return "{0AB99172-28AA-4080-AC09-C60525F81072}";
            }
        }

        protected override string UpgradeCode64
        {
            get
            {
                return "{672A549A-B9A1-49E1-B0DD-D1B31CE5FD94}";
            }
        }

        protected override Collection<string> RemoveDuringInstallUpgradeCodes
        {
            get
            {
                // When IsX64 is false the 32-bit pair is returned; otherwise the 64-bit pair. The
                // trailing commas in both initializers add no extra entries, so each collection
                // holds exactly two codes.
                if (!InstallationEnvironment.IsX64())
                {
                    return new Collection<string> 
                    { 
                        "{35056ED5-2D67-A3E5-2590-FFA5A85E953E}", // Desktop UC snapin 32 bit
                        "{FAFC74DD-E248-2776-50CF-42F6FBC4F142}", // Desktop UC SDK snapin 32 bit
                    };
                }

                return new Collection<string> 
                { 
                    "{F9F09296-BAD3-38F1-81AB-7FD7C98B5734}", // Desktop UC snapin 64 bit
                    "{8EA9FCC5-E9DD-3B75-A316-317DA71D43E2}", // Desktop UC SDK snapin 64 bit
                };
            }
        }

        protected override string MsiPath32
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\MachineCreation_PowerShellSnapIn_x86.msi";
            }
        }

        protected override string MsiPath64
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\MachineCreation_PowerShellSnapIn_x64.msi";
            }
        }

        public DesktopUpdateManagerServiceSDKComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get
            {
                return 1.1091;
            }
        }

        public override double ConfigureCost
        {
            get
            {
                return 0.0020000000000000001;
            }
        }

        public override double UninstallCost
        {
            get
            {
                return 0.41908;
            }
        }

        public override string Name
        {
            get
            {
                return Properties.Resources.ComponentDesktopUpdateManagerSDK;
            }
        }

        /// <summary>
        /// Empty body: this snap-in contributes no entries to Dependencies.
        /// </summary>
        protected override void InitializeDependencies()
        {
        }

        /// <summary>
        /// Returning false makes the base skip the incompatible-product check for this package.
        /// </summary>
        protected override bool ShouldCheckForIncompatibleProducts
        {
            get { return false; }
        }

        /// <summary>
        /// The base check must pass first. Only then, through &amp;&amp; short-circuiting, is the
        /// OS type tested.
        /// </summary>
        public override bool CanInstallOnThisMachine()
        {
            // cannot be installed on LTSR OS
            return base.CanInstallOnThisMachine() && (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS);
        }
    }
}
