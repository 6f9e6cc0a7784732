/*
 * Provides the base wizard page where the user picks feature options, each backed by an
 * OptionViewModel. The constructor adds the options to the data model's ConfigOptions collection,
 * and ListOfOptions is a read-only view over that same collection. SelectAll and the individual
 * selections update each other: a change in one option recomputes SelectAll, and setting SelectAll
 * can select or clear the options. The _selectingAll flag stops option changes made inside the
 * SelectAll setter from feeding back. Activating the page refreshes the firewall flag and the
 * select-all state. The firewall configuration object is released on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using Obrotro.Console.Common;
using Obrotro.MetaInstaller.UI.Resources;
using Obrotro.MetaInstaller.WizardFramework;
using Obrotro.MetaInstaller.WizardFramework.Classes;

namespace Obrotro.MetaInstaller.UI.Pages.Common.ViewModels
{
    public abstract class FeaturesPageViewModel : BasePageViewModel, IDisposable
    {
        #region Member Variables

        private bool _selectAll;
        /// <summary>
        /// True only while the SelectAll setter runs. Option selection changes raised during that
        /// time are ignored, so they cannot recompute SelectAll partway through the cascade.
        /// </summary>
        private bool _selectingAll;
        private bool _showSelectAll;
        private bool _bDisposed;                // used to detect the first call to Dispose()

        /// <summary>
        /// Created with the page and released in Dispose(bool), after which the field is null.
        /// </summary>
        private FirewallConfiguration _firewallCfg = new FirewallConfiguration();

        #endregion

        #region Constructor

        protected FeaturesPageViewModel(MainWindowViewModel mainWindowViewModel, BaseDataModel dataModel,
            IEnumerable<OptionViewModel> options)
            : base(mainWindowViewModel, dataModel)
        {
            PageTitle = PageStrings.FeaturesPage_PageTitle;
            NavigationTitle = PageStrings.FeaturesPage_NavigationTitle;
            // On a disabled page, ListOfOptions stays null and the supplied options are neither
            // added nor subscribed.
            if (Enabled)
            {
                // Wraps the data model's collection rather than copying it, so the options added
                // below, and any added later, appear in the list.
                ListOfOptions = new ReadOnlyObservableCollection<OptionViewModel>(BaseDataModel.ConfigOptions);
                foreach (OptionViewModel option in options)
                {
                    BaseDataModel.ConfigOptions.Add(option);
                    option.PropertyChanged += OptionViewModelPropertyChanged;
                }

                RegisterOnPropertyChangedHandler(() => SelectAll, SelectAllChanged);
                NextButtonEnabled = true;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The page is skipped when an installation is resuming or the mode is Upgrade or
        /// Reconfigure, and shown in every other case.
        /// </summary>
        public override bool GetPageState()
        {
            bool personalizeEnabled = !InstallationEnvironment.UserPrefs.InstallationResuming;
            if (InstallationEnvironment.InstallationMode == InstallMode.Upgrade ||
                InstallationEnvironment.InstallationMode == InstallMode.Reconfigure)
            {
                personalizeEnabled = false;
            }
            return personalizeEnabled;
        }

        public override Result PageActivate(WizardOperation action)
        {
            base.PageActivate(action);

            // The firewall counts as enabled if either it is switched on or its service is
            // running.
            FirewallEnabled = _firewallCfg.IsFirewallEnabled || _firewallCfg.IsFirewallServiceRunning;

            // Hidden options count as selected. For example, a visible selected option plus a
            // hidden unselected one gives SelectAll = true.
            SelectAll = ListOfOptions.All(option => option.IsSelected || !option.Visible);
            // The select-all box appears only when at least two options are visible.
            ShowSelectAll = ListOfOptions.Count(optionViewModel => optionViewModel.Visible) > 1;
            
            // Subscribers run after SelectAll and ShowSelectAll have been refreshed for this
            // activation.
            if (OnPageActivate != null)
            {
                OnPageActivate();
            }
            return Result.Next;
        }
        #endregion

        #region Public Properties

        protected bool FirewallEnabled { get; set; }

        public bool SelectAll
        {
            get { return _selectAll; }
            set
            {
                _selectingAll = true;
                OnPropertyChanged(ref _selectAll, value, () => SelectAll);
                _selectingAll = false;
            }
        }

        public ReadOnlyObservableCollection<OptionViewModel> ListOfOptions { get; private set; }

        public bool ShowSelectAll
        {
            get { return _showSelectAll; }
            set { OnPropertyChanged(ref _showSelectAll, value, () => ShowSelectAll); }
        }

        #endregion

        #region Protected Delegates

        internal delegate void PageActivateDelegate();

        #endregion

        #region Private Events

        internal event PageActivateDelegate OnPageActivate;

        #endregion

        #region Private Methods

        private void OptionViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var option = (sender as OptionViewModel);
            if (sender == null)
            {
                return;
            }

            // Only changes to IsSelected react, matched by the property name that
            // ReflectionUtilities derives from the expression.
            if (!_selectingAll && string.Equals(e.PropertyName, ReflectionUtilities.GetPropertyName(() => option.IsSelected)))
            {
                IsSelectedChanged(option);
            }
        }

        /// <summary>
        /// Recomputes SelectAll with the same visible-and-selected rule as PageActivate; derived
        /// pages can override this to respond to a single option changing.
        /// </summary>
        public virtual void IsSelectedChanged(OptionViewModel option)
        {
            SelectAll = ListOfOptions.All(anOption => (anOption.IsSelected || !anOption.Visible));
        }

        /// <summary>
        /// If SelectAll was set, every visible and enabled option is selected. If it was cleared,
        /// options are cleared only when all were still selected, which happens when the user
        /// unticks the box itself. If one option was unticked, so that SelectAll dropped to false,
        /// the other options keep their state. Disabled or hidden options are never changed.
        /// </summary>
        private void SelectAllChanged()
        {
            if (SelectAll || ListOfOptions.All(option => option.IsSelected || !option.Visible))
            {
                foreach (OptionViewModel option in ListOfOptions)
                {
                    if (option.Visible && option.Enabled)
                    {
                        option.IsSelected = SelectAll;
                    }
                }

            }
        }

        #endregion

        #region Disposable Implementation

        public void Dispose()
        {
            // The flag makes later calls skip the cleanup and only repeat the finalization
            // suppression.
            if (!_bDisposed)
            {
                Dispose(true);
            }

            _bDisposed = true;

            // Take yourself off the Finalization queue to prevent finalization code from being executed a second
            // time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Frees the firewall configuration only on an explicit dispose and nulls the field, so a
        /// second pass does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // If disposing equals true, dispose all managed resources.
            if (disposing && _firewallCfg != null)
            {
                _firewallCfg.Dispose();
                _firewallCfg = null;
            }
        }
        #endregion
    }
}
