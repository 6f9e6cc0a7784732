/*
 * Wraps a single installable component for the progress display. It supplies the name,
 * prerequisite flag, and installing and finished texts, choosing removal wording when the
 * component performs removal. A Progress change rewrites AutomationTextWithState as the name
 * followed by the new state.
 */
using System;
using System.ComponentModel;
using Obrotro.MetaInstaller.UI.Common.ViewModels;
using Obrotro.MetaInstaller.UI.Resources;

namespace Obrotro.MetaInstaller.UI.Pages.Common.ViewModels
{
    public class ComponentViewModel : BaseViewModel
    {

        #region Constructors

        public ComponentViewModel(IInstallableComponent component)
        {
            // Rejected at once because every property below reads Component without a null check.
            if (component == null)
            {
                throw new ArgumentNullException("component");
            }
            Progress = ProgressState.NotStarted;
            Component = component;
            // The handler runs only on later Progress changes, so AutomationTextWithState stays
            // null until progress first moves on from NotStarted.
            RegisterOnPropertyChangedHandler(() => Progress, () =>
            {
                AutomationTextWithState = Name + " " + Progress;
            });
        }

        #endregion

        #region Properties

        /// <summary>
        /// Determines whether the user is upgrading
        /// </summary>
        public bool Upgrading
        {
            get
            {
                // Prerequisites never report an upgrade, even when the installation environment is
                // upgrading.
                return !Component.IsPrerequisite && InstallationEnvironment.Upgrading;
            }
        }

        /// <summary>
        /// Text to show in the final progress screen
        /// </summary>
        public string InstallingProgressText
        {
            get
            {
                if (!Component.PerformsRemoval)
                    return PageStrings.InstallPage_Progress_Installing;
                else
                    return PageStrings.InstallPage_Progress_InProgress;
            }
        }

        /// <summary>
        /// Text to show to show that the component has been installed
        /// </summary>
        public string InstalledText
        {
            get
            {
                if (!Component.PerformsRemoval)
                    return PageStrings.InstallPage_Progress_Installed;
                else
                    return PageStrings.InstallPage_Progress_Complete;
            }
        }

        public IInstallableComponent Component { get; private set; }
        public string Name
        {
            get { return Component.Name; }
        }
        public bool IsPrerequisite
        {
            get { return Component.IsPrerequisite; }
        }

        private ProgressState _progress;
        public ProgressState Progress
        {
            get { return _progress; }
            set { OnPropertyChanged(ref _progress, value, () => Progress); }
        }
        private string _automationTextWithState;
        public string AutomationTextWithState
        {
            get
            {
                return _automationTextWithState;
            }
            set
            {
                OnPropertyChanged(ref _automationTextWithState, value, () => AutomationTextWithState);
            }
        }

        #endregion

        #region Methods

        public override string ToString()
        {
            return Name;
        }

        #endregion

    }
}
