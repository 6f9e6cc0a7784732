/*
 * Drives the wizard page where the user picks which component groups to install, remove or
 * reconfigure, and optionally changes the install folder. Each activation rebuilds
 * AvailableComponentGroups from either the preselected components or every group in the data
 * model, depending on the install mode. It also re-hooks selection handlers that keep Next,
 * SelectAll and the change flag in step. PageValidate and PageActivate share _backupControllers:
 * leaving with Back in Install mode stashes and clears the controller addresses, and coming
 * forward with Next restores them. Install-path edits from the folder dialog or the data model go
 * through the InstallPath setter's users-directory and read-only checks.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Windows;
using System.Windows.Input;
using Obrotro.Console.Common;
using Obrotro.Console.CommonControls.DialogHost;
using Obrotro.Console.CommonControls.Services;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.UI.Common.Commands;
using Obrotro.MetaInstaller.UI.Common.Controls;
using Obrotro.MetaInstaller.UI.Controls;
using Obrotro.MetaInstaller.UI.DataModels;
using Obrotro.MetaInstaller.UI.Resources;
using Obrotro.MetaInstaller.WizardFramework;
using Obrotro.MetaInstaller.Server.ComponentGroups;
using Obrotro.MetaInstaller.Vda.ComponentGroups;
using Unity;
using Microsoft.WindowsAPICodePack.Dialogs;
using Environment = System.Environment;

namespace Obrotro.MetaInstaller.UI.Pages.Common.ViewModels
{
    public class ComponentPageViewModel : BasePageViewModel
    {
        private bool _canChangeInstallPath;
        private bool _selectAll;
        private readonly string _userDirWarning;
        /// <summary>
        /// Three parents up from LocalApplicationData, so a path such as
        /// C:\Users\someone\AppData\Local yields C:\Users; install paths under it are refused by
        /// the InstallPath setter.
        /// </summary>
        private readonly string _usersDirectory = Directory.GetParent(Directory.GetParent(Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)).FullName).FullName).FullName;
        /// <summary>
        /// Holds the space-separated controller names that PageValidate saved on Back, for
        /// PageActivate to restore on the next forward visit; empty until then.
        /// </summary>
        private string _backupControllers = string.Empty;
        /// <summary>
        /// Set by any selection change and reset on each activation, so PageValidate refreshes the
        /// prerequisite list only when the user actually changed a selection here.
        /// </summary>
        private bool _anythingChanged;
        private bool _oneOrLessItems;

        #region events

        /// <summary>
        /// Raised as the last step of PageActivate, after the list, messages and flags have been
        /// rebuilt.
        /// </summary>
        internal event PageActivateDelegate OnPageActivate;
        internal delegate void PageActivateDelegate();

        #endregion

        public ComponentPageViewModel(MainWindowViewModel mainWindowViewModel, BaseDataModel dataModel)
            : base(mainWindowViewModel, dataModel)
        {
            // The warning is formatted once with the users directory, so it matches the path the
            // setter tests against.
            _userDirWarning = string.Format(CultureInfo.CurrentCulture, PageStrings.ComponentPage_NotInUsersDirectory, _usersDirectory);

            var mode = InstallationEnvironment.InstallationMode;

            // Remove gets its own titles; every other mode, Uninstall and Reconfigure included,
            // shares the Install titles.
            switch (mode)
            {
                case InstallMode.Remove:
                    PageTitle = PageStrings.ComponentPage_PageTitle_Remove;
                    NavigationTitle = PageStrings.ComponentPage_NavigationTitle_Remove;
                    break;

                default:
                    PageTitle = PageStrings.ComponentPage_PageTitle_Install;
                    NavigationTitle = PageStrings.ComponentPage_NavigationTitle_Install;
                    break;
            }

            ChangeFolderCommand = new SimpleParameterCommand(ChangeFolderCommandExecute, o => true);

            // The remaining setup, including creation of the group collections, runs only when the
            // page starts out enabled.
            if (Enabled)
            {
                if (dataModel is ServerDataModel)
                {
                    try
                    {
                        // Single throws on zero or several matches; either way the catch leaves
                        // the field null, which turns off the controller-address handling in
                        // PageActivate and PageValidate.
                        controller = BaseDataModel.ComponentGroups.Single(x => x.ComponentGroup is BrokerServicesComponentGroup);
                        desktopDirector = BaseDataModel.ComponentGroups.Single(x => x.ComponentGroup is DmcComponentGroup);
                    }
                    catch (Exception)
                    {
                        Log.TraceErr("ServerControllerPageViewModel: One or more server component groups not found.");
                    }

                    // Enabled is evaluated again from GetPageState once the server groups have
                    // been looked up.
                    Enabled = GetPageState();
                }
                else if (dataModel is VdaDataModel)
                {
                    try
                    {
						// The plugin group starts deselected for VDA installs; if it is missing or
						// duplicated, Single throws and only a log entry results.
						BaseDataModel.ComponentGroups.Single(x => x.ComponentGroup is PluginComponentGroup).IsSelected = false;
                    }
                    catch (Exception)
                    {
                        Log.TraceErr("ComponentGroupViewModel: reciever component groups not found.");
                    }
                }

                _WritableAvailableComponentGroups = new ObservableCollection<ComponentGroupViewModel>();

                // The read-only wrapper is what bindings and the handlers see; the page itself
                // fills only the writable collection behind it.
                AvailableComponentGroups = new ReadOnlyObservableCollection<ComponentGroupViewModel>(_WritableAvailableComponentGroups);

                // Changes made directly on the data model are pushed back through the InstallPath
                // setter, so they get the same checks and change notification.
                RegisterOnPropertyChangedHandler(() => BaseDataModel.InstallPath, () => InstallPath = BaseDataModel.InstallPath);

                // Toggling SelectAll runs SelectAllChanged, which then selects or deselects the
                // groups.
                RegisterOnPropertyChangedHandler(() => SelectAll, SelectAllChanged);

                // The folder can be changed only on a fresh Install, not while upgrading and not
                // when this version is already installed; otherwise the InstallPath setter ignores
                // every value.
                var installMode = InstallationEnvironment.InstallationMode == InstallMode.Install
                                  && !InstallationEnvironment.Upgrading
                                  && !InstallationEnvironment.ThisVersionInstalled;

                CanChangeInstallPath = installMode;
            }
        }

        private void ChangeFolderCommandExecute(object obj)
        {
            // The dialog opens at the current install path.
            var fileDialog = new OpenFolderDialog
            {
                SelectedPath = InstallPath,
            };

            if (fileDialog.ShowDialog() == CommonFileDialogResult.Ok)
            {
                try
                {
                    // A path that fails validation is logged and reported, and the current install
                    // path stays as it was.
                    CoreUtilities.ValidatePath(fileDialog.SelectedPath, false);
                }
                catch (Exception e)
                {
                    Log.TraceException(e);
                    CoreUtilities.ReportError(PageStrings.ComponentPage_InvalidPath);
                    return;
                }

                // Folders that pass the special-directory check against the UserProfile
                // environment variable are rejected before the setter is reached.
                if (CoreUtilities.SpecialDirectoryCheck(fileDialog.SelectedPath, Environment.GetEnvironmentVariable("UserProfile")))
                {
                    CoreUtilities.ReportError(PageStrings.ComponentPage_InvalidPathUSERPROFILE);
                    return;
                }

                // Assigning here still goes through the setter's users-directory and read-only
                // checks.
                InstallPath = fileDialog.SelectedPath;
            }
        }

        private ObservableCollection<ComponentGroupViewModel> _WritableAvailableComponentGroups { get; set; }

        public ReadOnlyObservableCollection<ComponentGroupViewModel> AvailableComponentGroups { get; private set; }

        public ICommand ChangeFolderCommand { get; private set; }

        public bool CanChangeInstallPath
        {
            get { return _canChangeInstallPath; }
            set { OnPropertyChanged(ref _canChangeInstallPath, value, () => CanChangeInstallPath); }
        }

        private string _noComponentsMessage;

        /// <summary>
        /// Both are set only for server data models where each group exists exactly once; otherwise
        /// they stay null.
        /// </summary>
        private ComponentGroupViewModel controller;
        private ComponentGroupViewModel desktopDirector;

        public string NoComponentsMessage
        {
            get { return _noComponentsMessage; }
            set { OnPropertyChanged(ref _noComponentsMessage, value, () => NoComponentsMessage); }
        }

        /// <summary>
        /// Returns true when the directory's access control list can't be read, for whatever
        /// reason, including a missing directory.
        /// </summary>
        private static bool ReadOnlyFolder(string path)
        {
            try
            {
                // Get the access control list for the target path.
                Directory.GetAccessControl(path);
                return false;
            }
            catch
            {
                // If Get-AccessControl failed with an error, then we don't have write
                // permissions to the target directory.
                return true;
            }
        }

        public string InstallPath
        {
            get { return BaseDataModel.InstallPath; }
            set
            {
                if (CanChangeInstallPath)
                {
                    // add checks for Users folder
                    if (!value.ToUpper(CultureInfo.InvariantCulture).Contains(_usersDirectory.ToUpper(CultureInfo.InvariantCulture)))
                    {
                        // A folder judged read-only by ReadOnlyFolder draws a warning, and the
                        // path is not changed.
                        if (ReadOnlyFolder(value))
                        {
                            CoreUtilities.ReportWarning(PageStrings.ComponentPage_ReadOnlyFolder);
                        }
                        else
                        {
                            // Only this branch passes the value on to BaseDataModel.InstallPath;
                            // the other branches warn and keep the old path.
                            OnPropertyChanged(() => BaseDataModel.InstallPath, value, () => InstallPath);
                        }
                    }
                    else
                    {
                        CoreUtilities.ReportWarning(_userDirWarning);
                    }
                }
            }
        }

        /// <summary>
        /// True when at most one listed group is enabled, counting disabled groups as absent.
        /// </summary>
        public bool OneOrLessItems
        {
            get { return _oneOrLessItems; }
            set { OnPropertyChanged(ref _oneOrLessItems, value, () => OneOrLessItems); }
        }

        public bool SelectAll
        {
            get { return _selectAll; }
            set { OnPropertyChanged(ref _selectAll, value, () => SelectAll); }
        }

        public bool IsServerInstallation
        {
            get
            {
                var metaInstallerComponent = InstallationEnvironment.Manager.GetComponent<MetaInstallerComponent>();
                // Checks whether a license server group or a DMC group is among the preselected
                // components.
                var lsPreselected = InstallationEnvironment.UserPrefs.PreselectedComponents.Any(x => x is Obrotro.MetaInstaller.Server.ComponentGroups.LicenseServerComponentGroup);
                var dmcPreselected = InstallationEnvironment.UserPrefs.PreselectedComponents.Any(x => x is Obrotro.MetaInstaller.Server.ComponentGroups.DmcComponentGroup);

                // Either of those counts only when another component is also preselected or some
                // version is already installed; the result is true only in Install mode with a
                // server data model.
                var multipleAutoSelections = (lsPreselected || dmcPreselected) &&
                                            (InstallationEnvironment.UserPrefs.PreselectedComponents.Count > 1 || metaInstallerComponent.AVersionIsInstalled);
                var installMode = InstallationEnvironment.InstallationMode == InstallMode.Install;
                return installMode && (BaseDataModel is ServerDataModel) && multipleAutoSelections;
            }
        }

        public bool IsVdaInstallation
        {
            get { return !IsServerInstallation; }
        }

        public static bool Installing
        {
            get { return InstallationEnvironment.InstallationMode == InstallMode.Install; }
        }

        #region page event handlers

        /// <summary>
        /// Subscribed to every listed group in PageActivate; senders that are not groups are
        /// ignored.
        /// </summary>
        private void GroupViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var group = sender as ComponentGroupViewModel;
            if (group == null)
            {
                return;
            }

            // Only IsSelected changes matter; other group properties leave Next, SelectAll and the
            // change flag alone.
            if (string.Equals(e.PropertyName, ReflectionUtilities.GetPropertyName(() => group.IsSelected)))
            {
                NextButtonEnabled = AvailableComponentGroups.Any(component => component.IsSelected);

                // Unchecking one group makes this false, and SelectAllChanged then leaves the
                // other groups alone because not all of them are selected.
                SelectAll = AvailableComponentGroups.All(component => component.IsSelected);

                // prevent Next button from getting clobbered just because the user didn't make any changes on this page
                _anythingChanged = true;
            }
        }

        private void SelectAllChanged()
        {
            if (SelectAll)
            {
                foreach (ComponentGroupViewModel g in AvailableComponentGroups)
                {
                    g.IsSelected = true;
                }
            }
            else if (AvailableComponentGroups.All(component => component.IsSelected))
            {
                // This branch runs only when SelectAll went false while every group was still
                // selected, which is the user clearing the box, not one group being unchecked.
                foreach (var g in AvailableComponentGroups)
                {
                    // Disabled groups keep their selection when everything is deselected.
                    if (g.Enabled)
                        g.IsSelected = false;
                }
            }
        }

        /// <summary>
        /// Adds the group only if it can be installed on this machine; subclasses may override the
        /// filter used in Install and AddComponents modes.
        /// </summary>
        public virtual void InsertComponentIntoList(ComponentGroupViewModel c, ObservableCollection<ComponentGroupViewModel> comList)
        {
            if (c.ComponentGroup.CanInstallOnThisMachine())
                comList.Add(c);
        }

        public override Result PageActivate(WizardOperation action)
        {
            // Runs only for forward navigation in Install mode, and only when both server groups
            // were found in the constructor.
            if (desktopDirector != null && controller != null && action == WizardOperation.Next && InstallationEnvironment.InstallationMode == InstallMode.Install)
            {
                if (controller.IsSelected || desktopDirector.IsSelected == false)
                {
                    // The names saved by PageValidate on Back replace ControllerNames; before any
                    // such save they are an empty string, and no addresses are added.
                    InstallationEnvironment.UserPrefs.ControllerNames = _backupControllers;
                    if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.ControllerNames))
                    {
                        foreach (var s in InstallationEnvironment.UserPrefs.ControllerNames.Split(' '))
                        {
                            // Each name gets the next 1-based index, so saved names a b added to
                            // an empty list get indexes 1 and 2.
                            var address = new AddressViewModel
                                              {
                                                  Address = s,
                                                  Index = ((ServerDataModel)DataModel).ControllerAddresses.Count + 1
                                              };
                            ((ServerDataModel)DataModel).ControllerAddresses.Add(address);
                        }
                    }
                }
            }

            //clear old list

            foreach (ComponentGroupViewModel sg in AvailableComponentGroups)
            {
                // Handlers are detached before the list is cleared, so groups dropped from the
                // list stop updating this page.
                sg.PropertyChanged -= GroupViewModelPropertyChanged;
            }

            _WritableAvailableComponentGroups.Clear();

            // The base activation runs between clearing and rebuilding the list.
            base.PageActivate(action);

            // With preselected components, only those are considered; otherwise every group in the
            // data model is.
            if (InstallationEnvironment.UserPrefs.PreselectedComponents.Count > 0)
            {
                foreach (var component in InstallationEnvironment.UserPrefs.PreselectedComponents)
                {
                    var currentInstallationStatus = component.InstallationStatus();

                    switch (InstallationEnvironment.InstallationMode)
                    {
                        case InstallMode.Remove:
                        case InstallMode.Uninstall:
                            // Remove and Uninstall list groups that are installed or partially
                            // installed.
                            if (currentInstallationStatus == InstallState.Installed || currentInstallationStatus == InstallState.PartiallyInstalled)
                            {
                                // Every preselected component needs a matching group in the data
                                // model, since First throws when none matches.
                                var componentGroup = BaseDataModel.ComponentGroups.First(c => c.ComponentGroup == component);
                                _WritableAvailableComponentGroups.Add(componentGroup);
                            }

                            break;

                        case InstallMode.Install:
                        case InstallMode.AddComponents:
                            // Install and AddComponents list anything not fully installed, so
                            // partially installed groups appear, subject to the machine check in
                            // InsertComponentIntoList.
                            if (currentInstallationStatus != InstallState.Installed)

                            {
                                var componentGroup = BaseDataModel.ComponentGroups.First(c => c.ComponentGroup == component);
                                InsertComponentIntoList(componentGroup, _WritableAvailableComponentGroups);
                            }

                            break;

                        case InstallMode.Reconfigure:
                            // Reconfigure lists only groups that report they can be reconfigured;
                            // any other mode is logged and throws.
                            if (component.IsReconfigurable())
                            {
                                var componentGroup = BaseDataModel.ComponentGroups.First(c => c.ComponentGroup == component);
                                _WritableAvailableComponentGroups.Add(componentGroup);
                            }

                            break;

                        default:
                            Log.TraceErr("Unkown InstallMode");
                            throw new MetaInstallerException("Unkown InstallMode", true);
                    }
                }
            }
            else
            {
                foreach (var c in BaseDataModel.ComponentGroups)
                {
                    var currentInstallationStatus = c.InstallationStatus();

                    switch (InstallationEnvironment.InstallationMode)
                    {
                        case InstallMode.Remove:
                        case InstallMode.Uninstall:
                            if (currentInstallationStatus == InstallState.Installed || currentInstallationStatus == InstallState.PartiallyInstalled)
                            {
                                _WritableAvailableComponentGroups.Add(c);
                            }

                            break;

                        case InstallMode.Install:
                        case InstallMode.AddComponents:
                            if (currentInstallationStatus != InstallState.Installed)
                            {
                                InsertComponentIntoList(c, _WritableAvailableComponentGroups);
                            }
                            break;

                        case InstallMode.Reconfigure:
                            if (c.ComponentGroup.IsReconfigurable())
                            {
                                _WritableAvailableComponentGroups.Add(c);
                            }

                            break;

                        default:
                            Log.TraceErr("Unknown InstallMode");
                            throw new MetaInstallerException("Unknown InstallMode", true);
                    }
                }
            }


            // An empty list picks the message shown in place of the component choices.
            if (AvailableComponentGroups.Count == 0)
            {
                //Since there are no components, remove MetaInstallerComponentGroup by force.
                var InstallMode = InstallationEnvironment.InstallationMode;
                if (InstallMode == InstallMode.Remove || InstallMode == InstallMode.Uninstall)
                {
                    // With nothing left to remove, the meta-installer component itself is removed.
                    var metaInstallerComponent = InstallationEnvironment.Manager.GetComponent<MetaInstallerComponent>();
                    metaInstallerComponent.Remove(InstallationEnvironment.Manager.InstallContext);
                }

                // If even one group in the data model can't be installed on this machine, the
                // incompatibility message is shown, with the event reason and log file path.
                var compat = true;

                foreach (var cg in BaseDataModel.ComponentGroups)
                {
                    if (!cg.ComponentGroup.CanInstallOnThisMachine())
                    {
                        compat = false;
                    }
                }

                if (!compat)
                {
                    NoComponentsMessage = string.Format(CultureInfo.CurrentCulture, PageStrings.IncompatibleComponentInstalled, Log.EventReason, Log.DefaultLogFilePath);
                }
                else
                {
                    if (InstallationEnvironment.InstallationMode == InstallMode.Install)
                    {
                        // In Install mode the message depends on an installed-product check; every
                        // other mode gets the nothing-to-remove text.
                        NoComponentsMessage = InstallationManager.IsXenAppInstalled()
                                                  ? PageStrings.InstallationOptions_XenAppInstalled
                                                  : PageStrings.AllComponentsInstalled;
                    }
                    else
                    {
                        NoComponentsMessage = PageStrings.NoComponentsAvailableToRemove;
                    }
                }
            }
            else
            {
                NoComponentsMessage = string.Empty;
            }

            // Handlers are attached only after the list is complete, so the initial fill doesn't
            // trigger them.
            foreach (ComponentGroupViewModel sg in AvailableComponentGroups)
            {
                sg.PropertyChanged += GroupViewModelPropertyChanged;
            }

            // Next needs at least one selected group.
            NextButtonEnabled = AvailableComponentGroups.Any(component => component.IsSelected);

            // optimize by not having to iterate through everything again in Validate() or checking manager prerequisites again
            _anythingChanged = false;

            // With two enabled groups, OneOrLessItems is false.
            OneOrLessItems = AvailableComponentGroups.Count(componentGroup => componentGroup.Enabled) <= 1;

            // Setting SelectAll to match the current state triggers SelectAllChanged, which then
            // either reselects groups that are already selected or changes nothing.
            SelectAll = AvailableComponentGroups.All(component => component.IsSelected);

            if (OnPageActivate != null)
                OnPageActivate.Invoke();

            return Result.Success;
        }

        public override Result PageValidate(WizardOperation action)
        {
            if (!CoreUtilities.RequiredFeaturesPresent())
            {
                var dialogHost = InstallationEnvironment.Container.Resolve<IDialogHost>();
                var dialog = InstallationEnvironment.Container.Resolve<IMessageDialog>();
                // When required features are missing, OK sends the wizard back with Next turned
                // off; Cancel records the user's override and validation goes on.
                MessageDialogButton messageButton = dialog.ShowOkCancelMessage(dialogHost, new SimpleMessage(new SimpleMessageViewModel(PageStrings.ComponentPage_RequiredFeaturesPresent_Case1)));

                if (messageButton == MessageDialogButton.OK)
                {
                    NextButtonEnabled = false;
                    return Result.Back;
                }
                else
                {
                    Log.TraceErr("User Override of Windows Media Feature not installed.");
                    InstallationEnvironment.UserPrefs.UserOverridenMediaFeature = true;
                }
            }

            switch (InstallationEnvironment.InstallationMode)
            {
                case InstallMode.Install:
                    // Going Back in Install mode saves and clears the controller names and
                    // addresses; PageActivate restores them on the next forward visit under the
                    // same selection condition.
                    if (desktopDirector != null && controller != null && action == WizardOperation.Back && InstallationEnvironment.InstallationMode == InstallMode.Install)
                    {
                        if (controller.IsSelected || desktopDirector.IsSelected == false)
                        {
                            _backupControllers = InstallationEnvironment.UserPrefs.ControllerNames;
                            InstallationEnvironment.UserPrefs.ControllerNames = string.Empty;
                            ((ServerDataModel)DataModel).ControllerAddresses.Clear();
                        }
                    }
                    break;
                default:
                    break;
            }

            // The prerequisite list is rebuilt only when a selection changed since the last
            // activation.
            if (_anythingChanged)
                BaseDataModel.UpdatePrerequisiteList();

            return base.PageValidate(action);
        }

        #endregion

        #region Overrides of BasePageViewModel

        /// <summary>
        /// Resuming, Reconfigure and upgrading always hide the page, and without preselected
        /// components it is always shown.
        /// </summary>
        public override bool GetPageState()
        {
            if (InstallationEnvironment.UserPrefs.InstallationResuming || InstallationEnvironment.InstallationMode == InstallMode.Reconfigure)
                return false;

            if (InstallationEnvironment.Upgrading)
                return false;

            if (InstallationEnvironment.UserPrefs.PreselectedComponents.Count == 0)
                return true;

            var installMode = InstallationEnvironment.InstallationMode;

            switch (installMode)
            {
                case InstallMode.Install:
                    return true;
                case InstallMode.Remove:
                case InstallMode.Uninstall:
                    // For Remove and Uninstall with preselected components, the page is shown only
                    // when no group is installed or partially installed.
                    return !BaseDataModel.ComponentGroups.Any(component =>
                    {
                        var currentState = component.ComponentGroup.InstallationStatus();
                        return currentState == InstallState.Installed || currentState == InstallState.PartiallyInstalled;
                    });
                default:
                    return false;
            }
        }

        #endregion
    }
}
