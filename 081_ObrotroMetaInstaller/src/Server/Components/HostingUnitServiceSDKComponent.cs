using System.Collections.ObjectModel;
using Obrotro.MetaInstaller.Exceptions;

namespace Obrotro.MetaInstaller.Server.Components
{
    /// <summary>
    /// Class to represent the Hosting Unit SDK component installer.
    /// </summary>
    internal sealed class HostingUnitServiceSDKComponent : MsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{8128943E-85B2-4F4A-899F-FA58E55FD345}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{E1D23AB3-AA30-4A51-AAAB-83570BD64543}"; }
        }

        /// <summary>
        /// Extra upgrade codes whose products are removed during install; only one code per
        /// architecture applies.
        /// </summary>
        protected override Collection<string> RemoveDuringInstallUpgradeCodes
        {
            get
            {
                // Work around a poorly-built MSI that had an invalid upgrade
                // code for a long time.  Remove all versions using its known
                // upgrade codes during installation.  We don't want to resort
                // to doing this for every MSI though, so this is a special case.
                if (!InstallationEnvironment.IsX64())
                {
                    // On a 32-bit environment only the x86 legacy code is removed.
                    return new Collection<string>
                                        {
                                            "{11ADC823-8763-F967-3E4D-7FF776F91DA3}"
                                        };
                }
                else
                {
                    // On a 64-bit environment only the x64 legacy code is removed.
                    return new Collection<string>
                                        {
                                            "{E9A98CA3-BC40-C8CE-1FBF-F439F463C331}"
                                        };
                }
            }
        }

        protected override string MsiPath32
        {
            get { return @"Obrotro Desktop Delivery Controller\Host_PowerShellSnapIn_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return @"Obrotro Desktop Delivery Controller\Host_PowerShellSnapIn_x64.msi"; }
        }

        /// <summary>
        /// Constructor for the class representing the Hosting Unit SDK component installer.
        /// </summary>
        /// <param name="manager">Reference to an instance of the Component Manager class that
        ///                       handles installer animation control changes in response to changes in
        ///                       component installation status.</param>
        public HostingUnitServiceSDKComponent(InstallationManager manager)
            : base(manager)
        {
        }

        /// <summary>
        /// Weights relative to the other components, used for progress.
        /// </summary>
        public override double InstallCost
        {
            get { return 0.923; }
        }

        public override double ConfigureCost
        {
            get { return 0.00233333333333333D; }
        }

        public override double UninstallCost
        {
            get { return 0.47932; }
        }

        /// <summary>
        /// Gets the name of the component.
        /// </summary>
        public override string Name
        {
            get
            {
                return Properties.Resources.ComponentHostingUnitServiceSDK;
            }
        }

        /// <summary>
        /// Initialize the dependency list.
        /// </summary>
        protected override void InitializeDependencies()
        {
            //No chaining as CPS changed it's code to not install a machine wide SDK.
        }

        /// <summary>
        /// The incompatible-product check is skipped.
        /// </summary>
        protected override bool ShouldCheckForIncompatibleProducts
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Permitted on server operating systems and supported workstation systems.
        /// </summary>
        public override bool CanInstallOnThisMachine()
        {
            return base.CanInstallOnThisMachine() &&
                (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS);
        }
    }
}
