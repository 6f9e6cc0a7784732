/*
 * Wraps one installable component group for the component selection page, and decides from the
 * install mode, the group's install state and any preselected components whether the group starts
 * selected, whether the user may change it, and which description it shows. The constructor copies
 * the group's TCP and UDP ports and then runs RefreshComponentState. That method sets Enabled to
 * true first so the IsSelected setter accepts the computed choice, and it may set Enabled to false
 * afterwards to lock that choice. When a data model is supplied, IsSelected changes add this view
 * model to or remove it from the data model's FirewallOptions list and then raise
 * IsSelectedChangedEvent.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using Obrotro.Console.Common;
using Obrotro.MetaInstaller.PrintServer.ComponentGroups;
using Obrotro.MetaInstaller.UI.Common.ViewModels;
using Obrotro.MetaInstaller.UI.Resources;
using Obrotro.MetaInstaller.Vda.ComponentGroups;
using System.Collections.Generic;
using System.Linq.Expressions;
using Obrotro.MetaInstaller.UserCredentialComponents.ComponentGroups;
using Obrotro.MetaInstaller.RemotePC.ComponentGroups;
using Obrotro.MetaInstaller.Server.ComponentGroups;
using Obrotro.MetaInstaller.ConnectorComponents.ComponentGroups;

namespace Obrotro.MetaInstaller.UI.Pages.Common.ViewModels
{
    public class ComponentGroupViewModel : BaseViewModel, IFirewallOptionViewModel, INotifyPropertyChanged
    {
        #region Members

        /// <summary>
        /// Receives firewall options; it is null when the view model is built without a data model,
        /// and in that case the selection handler that reads it is never registered.
        /// </summary>
        private readonly BaseDataModel _dataModel;
        private bool _isSelected;
        private ProgressState _progress;
        private string _name;
        private string _hotkey;
        /// <summary>
        /// Starts false, so the IsSelected setter ignores assignments until RefreshComponentState
        /// turns this on.
        /// </summary>
        private bool _enabled ;
        private bool _critical;
        private bool _showEnvironmentIssues;
        private string _automationTextWithState;
        private readonly ObservableCollection<string> _udpPorts;
        private readonly ObservableCollection<string> _tcpPorts;
        private readonly ObservableCollection<string> _environmentIssues;
        #endregion

        #region Events

        /// <summary>
        /// Raised only after the firewall options have been updated, so listeners see the data
        /// model's FirewallOptions already matching the new selection.
        /// </summary>
        internal delegate void IsSelectedChangedEventHandler(object sender);

        internal event IsSelectedChangedEventHandler IsSelectedChangedEvent;

        #endregion

        #region Constructors

        public ComponentGroupViewModel(IInstallableComponentGroup group, BaseDataModel dataModel)
        {
            _dataModel = dataModel;
            _name = null;
            _progress = ProgressState.NotStarted;
            // Enabled is still false at this point, so the setter ignores this assignment and
            // _isSelected keeps its default of false.
            IsSelected = false;
            ComponentGroup = group;
            _udpPorts = new ObservableCollection<string>();
            _tcpPorts = new ObservableCollection<string>();
            _environmentIssues = new ObservableCollection<string>();
            // Keeps ShowEnvironmentIssues in step with the issue count on every add or remove, so
            // nothing else has to set it.
            _environmentIssues.CollectionChanged +=
                (sender, args) => ShowEnvironmentIssues = EnvironmentIssues.Count > 0;

            // only listen for selection if we are creating a dataModel.
            if (dataModel != null)
            {
                // Registered before RefreshComponentState runs, so a selection computed during the
                // refresh can also reach the firewall list and the event.
                RegisterOnPropertyChangedHandler(() => IsSelected, IsSelectedChanged);
            }

            if (ComponentGroup != null)
            {
                // Ports are copied before RefreshComponentState so that UpdateFirewallPorts,
                // reached through a selection made in the refresh, sees non-empty port lists.
                foreach (var port in @group.TcpPorts)
                {
                    _tcpPorts.Add(port);
                }
                foreach (var port in @group.UdpPorts)
                {
                    _udpPorts.Add(port);
                }
                // Set on the field directly, with no change notification; RefreshComponentState
                // replaces it straight afterwards through the Description setter.
                _description = ComponentGroup.Description;
                RefreshComponentState();
            }

            // Registered after the refresh, so the automation text is first produced by a later
            // Progress change, for example the name followed by the enum text of the new
            // ProgressState.
            RegisterOnPropertyChangedHandler(() => Progress, () =>
            {
                AutomationTextWithState = Name + " " + Progress;
            });
        }

        #endregion

        #region Methods

        private void IsSelectedChanged()
        {
            UpdateFirewallPorts();
            if (IsSelectedChangedEvent != null)
            {
                IsSelectedChangedEvent(this);
            }
        }

        /// <summary>
        /// Only a selected group that opens at least one port belongs in FirewallOptions;
        /// deselecting the group, or selecting one with no ports, removes it again.
        /// </summary>
        private void UpdateFirewallPorts()
        {
            if (IsSelected && (UdpPorts.Count > 0 || TcpPorts.Count > 0))
            {
                // The Contains check stops a repeated selection from adding this view model to the
                // list twice.
                if (!_dataModel.FirewallOptions.Contains(this))
                {
                    _dataModel.FirewallOptions.Add(this);
                }
            } else
            {
                _dataModel.FirewallOptions.Remove(this);
            }
        }

        #endregion

        #region Properties

        public IInstallableComponentGroup ComponentGroup { get; private set; }

        /// <summary>
        /// Determines whether the user is upgrading
        /// </summary>
        public bool Upgrading
        {
            get
            {
                return InstallationEnvironment.Upgrading;
            }
        }

        /// <summary>
        /// Text to show in the final progress screen
        /// </summary>
        public string InstallingProgressText
        {
            get
            {
                return PageStrings.InstallPage_Progress_Installing;
            }
        }

        /// <summary>
        /// Text to show to show that the component has been installed
        /// </summary>
        public string InstalledText
        {
            get
            {
                return PageStrings.InstallPage_Progress_Installed;
            }
        }

        public InstallState InstallationStatus()
        {
            return ComponentGroup.InstallationStatus();
        }

        public InstallState InstallationStatus(bool checkForDependencies)
        {
            return ComponentGroup.InstallationStatus(checkForDependencies);
        }

        public bool IsReconfigurable()
        {
            return ComponentGroup.IsReconfigurable();
        }

        public string Name
        {
            // A value assigned here overrides the group's own name; null falls back to
            // ComponentGroup.Name.
            get { return _name ?? ComponentGroup.Name; }
            set { _name = value; }
        }
        public string Hotkey
        {
            get { return _hotkey ?? ComponentGroup.Hotkey; }
            set { _hotkey = value; }
        }

        public string KeyboardShortcutAutomationName
        {
            get
            {
                var toReturn = string.Empty;
                // Finds the underscore that marks the access key. For "_Server" the index is 0, 0
                // is less than 6, and "S" is formatted in. With no underscore, IndexOf returns -1,
                // so the first character is used. An underscore as the last character, or an empty
                // Hotkey, fails the test and returns the empty string.
                var andIndex=Hotkey.IndexOf("_", StringComparison.OrdinalIgnoreCase);
                if (andIndex < Hotkey.Length-1)
                {
                    return string.Format(CultureInfo.CurrentCulture, PageStrings.ListBoxItem_SelectionShortcutKey_AutomationName,
                        (Hotkey.Substring(andIndex+1, 1)));
                }
                return toReturn;
            }
        }

        public string FirewallName
        {
            // Falls back to Name, which in turn falls back to the group's name.
            get { return _firewallName ?? Name; }
            set { _firewallName = value; }
        }

        private string _description;
        private string _firewallName;

        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                OnPropertyChanged(ref _description, value, () => Description);
            }
        }

        public IList<IInstallableComponent> Components
        {
            get
            {
                return ComponentGroup.Components;
            }
        }

        public ObservableCollection<string> EnvironmentIssues
        {
            get
            {
                return _environmentIssues;
            }
        }

        public bool ShowEnvironmentIssues
        {
            get
            {
                return _showEnvironmentIssues;
            }
            set
            {
                OnPropertyChanged(ref _showEnvironmentIssues, value, () => ShowEnvironmentIssues);
            }
        }

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                // Assignments made while the group is disabled are dropped without notice, which
                // is how RefreshComponentState locks a computed selection.
                if (Enabled)
                {
                    OnPropertyChanged(ref _isSelected, value, () => IsSelected);
                }
            }
        }

        public ProgressState Progress
        {
            get
            {
                return _progress;
            }
            set
            {
                OnPropertyChanged(ref _progress, value, () => Progress);
            }
        }

        public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                OnPropertyChanged(ref _enabled, value, () => Enabled);
            }
        }

        public bool Critical
        {
            get
            {
                return _critical;
            }
            set
            {
                OnPropertyChanged(ref _critical, value, () => Critical);
            }
        }

        public string AutomationTextWithDescription
        {
            get
            {
                return Name + Environment.NewLine + Description;
            }
        }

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

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Computes the description, the initial selection, Enabled and Critical from the group's
        /// state, then gathers environment issues. The install state is read with
        /// checkForDependencies set to false.
        /// </summary>
        private void RefreshComponentState()
        {
            var canInstall = ComponentGroup.CanInstallOnThisMachine();
            var installState = ComponentGroup.InstallationStatus(false);
            Description = GetDescriptionText(ComponentGroup, installState);
            // Must come before any IsSelected assignment below; otherwise the setter would discard
            // the computed selection.
            Enabled = true;
            // A non-empty preselection list means the choices are fixed in advance: matching
            // groups are selected by mode, other groups only when partially installed, and Enabled
            // is then set to false so the user cannot change either.
            if (InstallationEnvironment.UserPrefs.PreselectedComponents.Count != 0)
            {
                if (InstallationEnvironment.UserPrefs.PreselectedComponents.Contains(ComponentGroup))
                {
                    switch (InstallationEnvironment.InstallationMode)
                    {
                        case InstallMode.Remove:
                        case InstallMode.Uninstall:
                            IsSelected = installState == InstallState.Installed ||
                                         installState == InstallState.PartiallyInstalled;
                            break;
                        case InstallMode.Install:
                        case InstallMode.AddComponents:
                                IsSelected = canInstall &&
                                         !(installState == InstallState.Installed);
                            break;
                        case InstallMode.Reconfigure:
                            IsSelected = ComponentGroup.IsReconfigurable() &&
                                         InstallState.Installed == installState;
                            break;
                        default:
                            Log.TraceErr("Unknown InstallMode");
                            // Any InstallMode value outside the listed ones stops the page with an
                            // exception rather than leaving the selection undecided.
                            throw new Exceptions.MetaInstallerException("Unknown InstallMode","New Install mode Added, but not used");
                    }
                } else
                {
                    IsSelected = InstallState.PartiallyInstalled == installState;
                }
                Enabled = false;
            }
            // Not using pre-selected components this is the typical case
            else 
            {
                switch (InstallationEnvironment.InstallationMode)
                {
                    case InstallMode.Remove:
                    case InstallMode.Uninstall:
                        // Because && binds tighter than ||, a partially installed group of any
                        // type is selected, while a fully installed group is selected only if it
                        // is one of the six listed group types.
                        IsSelected = InstallState.PartiallyInstalled == installState ||
                                     InstallState.Installed == installState &&
                                     (
                                         this.ComponentGroup is XdsComponentGroup ||
                                         this.ComponentGroup is RdsComponentGroup ||
                                         this.ComponentGroup is PrintServerComponentGroup ||
                                         this.ComponentGroup is UserCredentialComponentGroup||
                                         this.ComponentGroup is RemotePCComponentGroup||
                                         this.ComponentGroup is ConnectorComponentGroup
                                     );
                        break;
                    case InstallMode.Install:
                    case InstallMode.AddComponents:
                        IsSelected = canInstall &&
                                     !(InstallState.Installed == installState);
                        break;
                    case InstallMode.Reconfigure:
                        IsSelected = IsReconfigurable() &&
                                     InstallState.Installed == installState;
                        break;
                    default:
                        Log.TraceErr("Unknown InstallMode");
                        throw new Exceptions.MetaInstallerException("Unknown InstallMode","New Install mode Added, but not used");
                }

                // The group is enabled when it is in Remove mode and installed, or in Install mode
                // with canInstall true and not installed, or is a PluginComponentGroup, and in
                // each case only if it is not one of the six listed types. For example, in
                // AddComponents mode a non-plugin group that can install and is not installed
                // stays disabled.
                Enabled =
                    (InstallationEnvironment.InstallationMode == InstallMode.Remove &&
                     InstallState.Installed == installState ||
                     (InstallationEnvironment.InstallationMode == InstallMode.Install && canInstall &&
                      InstallState.NotInstalled == installState || this.ComponentGroup is PluginComponentGroup)) &&
                    !(this.ComponentGroup is XdsComponentGroup ||
                      this.ComponentGroup is RdsComponentGroup ||
                      this.ComponentGroup is PrintServerComponentGroup||
                      this.ComponentGroup is UserCredentialComponentGroup||
                      this.ComponentGroup is RemotePCComponentGroup||
                      this.ComponentGroup is ConnectorComponentGroup);
            }



            // These six group types are always disabled, in the preselected branch as well, so
            // their selection stays whatever the mode logic computed.
            if (this.ComponentGroup is XdsComponentGroup ||
                this.ComponentGroup is RdsComponentGroup ||
                this.ComponentGroup is PrintServerComponentGroup||
                this.ComponentGroup is UserCredentialComponentGroup||
                this.ComponentGroup is RemotePCComponentGroup||
                   this.ComponentGroup is ConnectorComponentGroup)
            {
                Enabled = false;
            }

            // Every group except DmcComponentGroup is marked critical, but only when the
            // installing product is Server.
            Critical = !(this.ComponentGroup is DmcComponentGroup) &&
                       InstallationEnvironment.Manager.ProductName.Equals(ProductName.Server);
            
            // The change handler set in the constructor turns ShowEnvironmentIssues on as soon as
            // any issue is added here.
            ListUtilities.AddRange(EnvironmentIssues, ComponentGroup.CheckForEnvironmentIssues());
        }

        /// <summary>
        /// Formats a state-specific message with the group's name for Install and Remove modes.
        /// Every other mode, and any state not handled in a case, keeps group.Description.
        /// </summary>
        private static string GetDescriptionText(IInstallableComponentGroup group, InstallState state)
        {
            string descriptionToBeSet = group.Description; // Default Installation Mode
            switch (InstallationEnvironment.InstallationMode)
            {
                case InstallMode.Install:
                    // A group that cannot install on this machine shows a fixed message whatever
                    // its install state.
                    if (!group.CanInstallOnThisMachine())
                    {
                        return PageStrings.ComponentPage_Group_Description_CannotInstall;
                    }
                    switch (state)
                    {
                        case InstallState.Installed:
                            descriptionToBeSet = string.Format(CultureInfo.CurrentCulture, PageStrings.ComponentPage_Group_Description_InstallAlreadyInstalled, group.Name);
                            break;
                        case InstallState.OldVersionInstalled:
                            // A group-supplied upgrade text takes priority; the generic
                            // old-version message is used only when that text is null or empty.
                            descriptionToBeSet = group.CustomUpgradeDescriptionText;
                            if (string.IsNullOrEmpty(descriptionToBeSet))
                            {
                                descriptionToBeSet = string.Format(CultureInfo.CurrentCulture,
                                    PageStrings.ComponentPage_Group_Description_InstallOldVersion, group.Name);
                            }
                            break;
                        case InstallState.PartiallyInstalled:
                            descriptionToBeSet = string.Format(CultureInfo.CurrentCulture,
                                PageStrings.ComponentPage_Group_Description_InstallPartiallyInstalled, group.Name);
                            break;

                        case InstallState.NotInstalled: // NotInstalled
                            descriptionToBeSet = group.Description;
                            break;
                    }
                    break;
                case InstallMode.Remove:
                    switch (state)
                    {
                        case InstallState.Installed:
                            descriptionToBeSet = string.Format(CultureInfo.CurrentCulture,
                                PageStrings.ComponentPage_Group_Description_RemoveAlreadyInstalled, group.Name);
                            break;

                        case InstallState.OldVersionInstalled:
                            descriptionToBeSet = string.Format(CultureInfo.CurrentCulture,
                                PageStrings.ComponentPage_Group_Description_RemoveOldVersion, group.Name);
                            break;

                        case InstallState.PartiallyInstalled:
                            descriptionToBeSet = string.Format(CultureInfo.CurrentCulture,
                                PageStrings.ComponentPage_Group_Description_RemovePartiallyInstalled, group.Name);
                            break;                        
                        
                        case  InstallState.NotInstalled:
                            descriptionToBeSet = string.Format(CultureInfo.CurrentCulture,
                                PageStrings.ComponentPage_Group_Description_RemoveNotInstalled, group.Name);
                            break;                        
                    }
                    break;

                default:
                    break;
            }
            return descriptionToBeSet;
        }

        public ObservableCollection<string> UdpPorts
        {
            get
            {
                return _udpPorts;
            }
        }

        public ObservableCollection<string> TcpPorts
        {
            get
            {
                return _tcpPorts;
            }
        }

        #endregion
    }
}
