using System.Collections.Generic;

namespace Obrotro.MetaInstaller.Prerequisites
{
    /// <summary>
    /// Turns on desktop experience features through DISM; the feature list depends on the OS.
    /// </summary>
    internal class DesktopExperienceComponent : RdsComponents
    {
        public readonly IEnumerable<string> DismFeatures;
        private bool? _alreadyInstalled;

        #region ctor
        public DesktopExperienceComponent(InstallationManager manager) : base(manager)
        {
            if (InstallationEnvironment.IsServerOS)
            {
                // Server 2016 and later use different ink and media feature names than older
                // servers and client OSes.
                if (InstallationEnvironment.OSVersion >= OS.WindowsServer2016)
                {
                    MissingDismFeatures.Add("InkAndHandwritingServices");
                    MissingDismFeatures.Add("ServerMediaFoundation");
                }
                else
                {
                    MissingDismFeatures.Add("InkSupport");
                }
            }
            else
            {
                MissingDismFeatures.Add("InkSupport");
            }

            MissingDismFeatures.Add("DesktopExperience");

            // DismFeatures refers to the same list that MissingDismFeatures points to at this
            // time.
            DismFeatures = MissingDismFeatures;
        }
        #endregion

        #region  Properties
        public override string Name
        {
            get { return Properties.Resources.ComponentDesktopExperience; }
        }

        /// <summary>
        /// Cost (fraction of 30min) to install an instance of this component
        /// </summary>
        public override double InstallCost
        {
            get { return 24d; }
        }

        /// <summary>
        /// Cost (fraction of 30min) to configure an instance of this component
        /// </summary>
        public override double ConfigureCost
        {
            get { return 0d; }
        }

        /// <summary>
        /// Cost (fraction of 30min) to uninstall an instance of this component
        /// </summary>
        public override double UninstallCost
        {
            get { return 0d; }
        }

        public override bool AlreadyInstalled
        {
            get
            {
                // The result is cached on first read, so later changes to the machine or the
                // setting are not seen by this instance.
                if (_alreadyInstalled != null)
                    return (bool) _alreadyInstalled;

                // logic changed to be defaulted not to enable Desktop Experience Role.
                if (InstallationEnvironment.UserPrefs.DoNotEnableDesktopExperienceRole)
                {
                    // Reporting the component as already installed is what stops the role being
                    // turned on when the user has opted out.
                    _alreadyInstalled = true;
                    return (bool) _alreadyInstalled;
                }

                _alreadyInstalled = CoreUtilities.DetectInstalledFeatures(MissingDismFeatures);
                return (bool) _alreadyInstalled;
            }
        }

        /// <summary>
        /// Any version counts as installed exactly when AlreadyInstalled is true.
        /// </summary>
        public override bool AVersionIsInstalled
        {
            get { return AlreadyInstalled; }
        }
        #endregion

        #region Component initialization and finalization
        protected override void InitializeDependencies()
        {
            // No Dependecy for this component
        }
        #endregion

        /// <summary>
        /// Desktop experience is not disabled on removal
        /// </summary>
        /// <param name="context"></param>
        public override void Remove(InstallationContext context)
        {
        }
    }
}
