/*
 * Provides the base wizard page for optional components. It works like the features page, but it
 * stores its options in the data model's OptionalComponents collection and has no firewall state
 * or disposal. The constructor adds the options to that collection, and ListOfOptions shows the
 * same collection read-only. SelectAll and the per-option selections update each other. The
 * _selectingAll flag stops the options changed inside the SelectAll setter from recomputing
 * SelectAll again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Obrotro.Console.Common;
using Obrotro.MetaInstaller.UI.Resources;
using Obrotro.MetaInstaller.WizardFramework;
using Obrotro.MetaInstaller.WizardFramework.Classes;

namespace Obrotro.MetaInstaller.UI.Pages.Common.ViewModels
{
    public abstract class OptionalComponentPageViewModel : BasePageViewModel
    {
        #region Member Variables
        private bool _selectAll;
        /// <summary>
        /// Set only while the SelectAll setter runs, so option changes raised during that time are
        /// ignored by OptionViewModelPropertyChanged.
        /// </summary>
        private bool _selectingAll;
        private bool _showSelectAll;
        #endregion

        #region Constructor

        protected OptionalComponentPageViewModel(MainWindowViewModel mainWindowViewModel, BaseDataModel dataModel,
            IEnumerable<OptionViewModel> options)
            : base(mainWindowViewModel, dataModel)
        {
            PageTitle = PageStrings.OptionalComponentPage_PageTitle;
            NavigationTitle = PageStrings.OptionalComponentPage_NavigationTitle;
            // When the page is disabled, ListOfOptions stays null and no options are registered.
            if (Enabled)
            {
                // A live read-only view of the data model's collection, so the options added below
                // appear in it.
                ListOfOptions = new ReadOnlyObservableCollection<OptionViewModel>(BaseDataModel.OptionalComponents);
                foreach (OptionViewModel option in options)
                {
                    BaseDataModel.OptionalComponents.Add(option);
                    option.PropertyChanged += OptionViewModelPropertyChanged;
                }

                RegisterOnPropertyChangedHandler(() => SelectAll, SelectAllChanged);
                NextButtonEnabled = true;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns false for a resuming installation and for the Upgrade and Reconfigure modes, and
        /// true otherwise.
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
        #endregion

        #region Public Properties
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

        public override Result PageActivate(WizardOperation action)
        {
            base.PageActivate(action);
            // Hidden options count as selected, so SelectAll is true when every visible option is
            // selected.
            SelectAll = ListOfOptions.All(option => option.IsSelected || !option.Visible);
            // Select-all is offered only when two or more options are visible.
            ShowSelectAll = ListOfOptions.Count(optionViewModel => optionViewModel.Visible) > 1;

            if (OnPageActivate != null)
            {
                OnPageActivate();
            }
            return Result.Next;
        }
        #region Private Methods

        private void OptionViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var option = sender as OptionViewModel;
            if (option == null)
            {
                return;
            }
            // A change to one option's IsSelected recomputes SelectAll. If that turns SelectAll
            // off, SelectAllChanged leaves the other options as they are, because not all of them
            // are still selected.
            if (!_selectingAll && string.Equals(e.PropertyName, ReflectionUtilities.GetPropertyName(() => option.IsSelected)))
            {
                SelectAll = ListOfOptions.All(anOption => (anOption.IsSelected || !anOption.Visible));
            }
        }

        private void SelectAllChanged()
        {
            // Setting SelectAll selects every visible, enabled option. Clearing it clears them
            // only if they were all selected, which is the case when the user unticks the box
            // itself.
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

        internal delegate void PageActivateDelegate();

        /// <summary>
        /// Raised at the end of PageActivate, after the select-all state has been refreshed.
        /// </summary>
        internal event PageActivateDelegate OnPageActivate;
        #endregion
    }
}
