/*
 * Builds and manages the SQL Express and Remote Assistance options of the server features page,
 * and shows a low-memory warning once when the user moves forward with the controller group
 * selected. CreateListOfOptions is evaluated as an argument to the base constructor; it stores
 * both components and both option view models in static fields, which the constructor, the
 * selection handler and validation then read. Option visibility comes from whether the controller
 * and director groups exist and are selected, whether each component is already installed, and the
 * install mode and upgrade state. The page's Enabled state is recomputed whenever either group's
 * selection changes. The available and required memory saved during validation are used again when
 * the wizard is canceled, to log a cancel event.
 */
namespace Obrotro.MetaInstaller.UI.Pages.Server.ViewModels
{
    using Obrotro.Console.CommonControls.DialogHost;
    using Obrotro.Console.CommonControls.Services;
    using Obrotro.MetaInstaller.Analytics;
    using Obrotro.MetaInstaller.Prerequisites;
    using Obrotro.MetaInstaller.Server.ComponentGroups;
    using Obrotro.MetaInstaller.Server.Components;
    using Obrotro.MetaInstaller.UI.Common.ViewModels;
    using Obrotro.MetaInstaller.UI.DataModels;
    using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
    using Obrotro.MetaInstaller.UI.Resources;
    using Obrotro.MetaInstaller.WizardFramework;
    using Unity;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Linq;
    using System.Linq.Expressions;

    /// <summary>
    /// Page to pick the features to install.
    /// </summary>
    public sealed class ServerFeaturesPageViewModel : FeaturesPageViewModel
    {
        /// <summary>
        /// These four are static and set by CreateListOfOptions, so every instance shares them, and
        /// constructing another page replaces the objects that older instances' handlers use.
        /// </summary>
        private static IInstallableComponent _sqlComponent;
        private static IInstallableComponent _raComponent;
        private static OptionViewModel _sqlOption;
        private static OptionViewModel _remoteAssistOption;
        /// <summary>
        /// Set once the low-memory dialog has been shown, so later Next clicks skip the check; only
        /// the constructor sets it back to false.
        /// </summary>
        private bool _lowMemoryCheckAlreadyPerformed;
        private string _pkgEventComponentName;
        private int _availablePhysicalMemory;
        private int _minimumMemoryRequired;

        /// <summary>
        /// Initializes a new instance of the <see cref="ServerFeaturesPageViewModel"/> class.
        /// </summary>
        /// <param name="mainWindowViewModel">The main window view model</param>
        /// <param name="dataModel">The data model.</param>
        public ServerFeaturesPageViewModel(MainWindowViewModel mainWindowViewModel, ServerDataModel dataModel)
            : base(mainWindowViewModel, dataModel, CreateListOfOptions(dataModel))
        {
            // Keeps the SQL option's selection in step with the data model's InstallSql whenever
            // that property changes.
            RegisterOnPropertyChangedHandler(() => ServerDataModel.InstallSql, () => _sqlOption.IsSelected = dataModel.InstallSql);

            // Either lookup may return null, and every use below checks for that before reading
            // the group.
            this.ControllerGroup = this.BaseDataModel.GetComponentViewModel<BrokerServicesComponentGroup>();
            this.DirectorGroup = this.BaseDataModel.GetComponentViewModel<DmcComponentGroup>();
            this.LowMemoryCheckAlreadyPerformed = false;
            this.AvailablePhysicalMemory = 0;
            this.MinimumMemoryRequired = 0;

            // SQL is shown when there is no controller group, or when SQL Express is not already
            // installed, the controller group is selected and this is a fresh install (Install
            // mode and not upgrading); for example, an upgrade with the controller selected hides
            // it.
            _sqlOption.Visible = this.ControllerGroup == null || (
                                 !_sqlComponent.AlreadyInstalled &&
                                 this.ControllerGroup.IsSelected &&
                                 (InstallationEnvironment.InstallationMode == InstallMode.Install &&
                                 !InstallationEnvironment.Upgrading));

            // The first matching case wins: no director group shows Remote Assistance; already
            // installed or IsServerCoreAndFeatureSupported hides it; an upgrade shows it only if
            // DMC reports Installed; otherwise it needs the director group selected in Install
            // mode.
            if (this.DirectorGroup == null)
            {
                _remoteAssistOption.Visible = true;
            }
            else if (_raComponent.AlreadyInstalled || CoreUtilities.IsServerCoreAndFeatureSupported)
            {
                _remoteAssistOption.Visible = false;
            }
            else if (InstallationEnvironment.Upgrading)
            {
                var dmc = InstallationEnvironment.Manager.GetComponent<DMCComponent>();

                _remoteAssistOption.Visible = dmc.InstallationStatus(true) == InstallState.Installed;
            }
            else
            {
                _remoteAssistOption.Visible = this.DirectorGroup.IsSelected &&
                                              InstallationEnvironment.InstallationMode == InstallMode.Install;
            }

            // Enabled has to be computed before the selections are trimmed, because the SQL
            // selection below depends on it.
            this.Enabled = this.GetPageState();

            // SQL stays selected only if it was already selected, the page is enabled and the
            // option is visible, so a hidden option is cleared even when the user preference
            // turned it on.
            _sqlOption.IsSelected = _sqlOption.IsSelected && this.Enabled && _sqlOption.Visible;
            // Unlike SQL, remote assistance keeps its selection while the page is disabled, but
            // a hidden option is cleared.
            _remoteAssistOption.IsSelected = _remoteAssistOption.IsSelected && _remoteAssistOption.Visible;

            // Handlers are attached only for groups that exist, so a missing group never triggers
            // ComponentGroupSelectionChanged.
            if (this.ControllerGroup != null)
            {
                this.RegisterOnPropertyChangedHandler(() => this.ControllerGroup.IsSelected, this.ComponentGroupSelectionChanged);
            }

            if (this.DirectorGroup != null)
            {
                this.RegisterOnPropertyChangedHandler(() => this.DirectorGroup.IsSelected, this.ComponentGroupSelectionChanged);
            }
        }

        /// <summary>
        /// Gets the controller page view model
        /// </summary>
        public ComponentGroupViewModel ControllerGroup
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the specific data model.
        /// </summary>
        /// <value>The specific data model.</value>
        public ServerDataModel ServerDataModel
        {
            get
            {
                // The cast holds because the constructor passes its ServerDataModel to the base as
                // the data model.
                return (ServerDataModel)this.BaseDataModel;
            }
        }

        public bool LowMemoryCheckAlreadyPerformed
        {
            get
            {
                return this._lowMemoryCheckAlreadyPerformed;
            }

            set
            {
                this._lowMemoryCheckAlreadyPerformed = value;
            }
        }

        /// <summary>
        /// Component name put on the low-memory package events; PageValidate sets it to the broker
        /// group's type name.
        /// </summary>
        public string PkgEventComponentName
        {
            get
            {
                return this._pkgEventComponentName;
            }

            set
            {
                this._pkgEventComponentName = value;
            }
        }

        public int AvailablePhysicalMemory
        {
            get
            {
                return this._availablePhysicalMemory;
            }

            set
            {
                this._availablePhysicalMemory = value;
            }
        }

        public int MinimumMemoryRequired
        {
            get
            {
                return this._minimumMemoryRequired;
            }

            set
            {
                this._minimumMemoryRequired = value;
            }
        }

        public ComponentGroupViewModel DirectorGroup
        {
            get;
            private set;
        }

        /// <summary>
        /// Only registered when the matching group is non-null; a missing group leaves its
        /// option shown, as in the constructor.
        /// </summary>
        private void ComponentGroupSelectionChanged()
        {
            // Visibility is recomputed from group selection and installed state only; install mode
            // and upgrade state are not checked here.
            _sqlOption.Visible = this.ControllerGroup == null || (this.ControllerGroup.IsSelected && !_sqlComponent.AlreadyInstalled);

            _remoteAssistOption.Visible = this.DirectorGroup == null || (this.DirectorGroup.IsSelected && !_raComponent.AlreadyInstalled
                                          && !CoreUtilities.IsServerCoreAndFeatureSupported);

            // Selections are left as they are here, unlike in the constructor; only visibility and
            // Enabled change.
            this.Enabled = this.GetPageState();
        }

        /// <summary>
        /// Static because it runs inside the base constructor call, where instance members can't be
        /// used yet; its results also fill the static fields.
        /// </summary>
        private static IEnumerable<OptionViewModel> CreateListOfOptions(ServerDataModel dataModel)
        {
            _sqlComponent = InstallationEnvironment.Manager.GetComponent<SqlExpressComponent>();
            _raComponent = InstallationEnvironment.Manager.GetComponent<RemoteAssistanceComponent>();

            var listOfOptions = new List<OptionViewModel>();

            // SQL starts checked only when not upgrading and the user preference asks for it;
            // Remote Assistance follows its own preference alone.
            bool firstOptionSqlChecked = InstallationEnvironment.Upgrading == false;
            firstOptionSqlChecked = firstOptionSqlChecked && InstallationEnvironment.UserPrefs.InstallSqlServer;
            bool secondOptionRaChecked = InstallationEnvironment.UserPrefs.InstallRemoteAssistance;

            // Sql server feature
            _sqlOption = new OptionViewModel(() => dataModel.InstallSql, PageStrings.ConfigureControllerPage_InstallSQL, PageStrings.ConfigureControllerPage_InstallSQL_Description, dataModel, firstOptionSqlChecked)
            {
                FirewallName = PageStrings.ConfigureControllerPage_SQLOptionName,
                ShowInSummary = false
            };

            listOfOptions.Add(_sqlOption);

            // Remote assistance feature
            _remoteAssistOption = new OptionViewModel(
                            () => dataModel.InstallRemoteAssistance,
                            PageStrings.ConfigureControllerPage_InstallRA,
                            PageStrings.ConfigureControllerPage_InstallRA_Description,
                            dataModel,
                            secondOptionRaChecked)
            {
                Visible = true
            };

            listOfOptions.Add(_remoteAssistOption);

            return listOfOptions;
        }

        public override bool GetPageState()
        {
            var baseState = base.GetPageState();
            
            // If either group is missing, the base state is returned as is; with both groups
            // present the page also needs at least one visible option, so a true base state with
            // both options hidden gives false.
            if (this.ControllerGroup == null || this.DirectorGroup == null)
            {
                return baseState;
            }

            if (baseState)
            {
                return this.ListOfOptions.Any(comp => comp.Visible);
            }

            return false;
        }

        public override Result PageValidate(WizardOperation action)
        {
            // Any open More Info panels are hidden before validation, whatever the action.
            if (_sqlOption != null && _sqlOption.MoreInfoViewModel != null)
                _sqlOption.MoreInfoViewModel.IsVisible = false;
            if (_remoteAssistOption != null && _remoteAssistOption.MoreInfoViewModel != null)
                _remoteAssistOption.MoreInfoViewModel.IsVisible = false;

            // The memory check runs only on Next, only with the controller group selected, and
            // only once per page instance.
            if (this.ControllerGroup != null && this.ControllerGroup.IsSelected &&
                !(this.LowMemoryCheckAlreadyPerformed == true) &&
                action == WizardOperation.Next)
            {
                // First throws InvalidOperationException when no BrokerServicesComponentGroup is
                // available.
                IInstallableComponentGroup brokerComponentGroup = InstallationEnvironment.AvailableInstallationGroups.First(x => x is BrokerServicesComponentGroup);

                this.PkgEventComponentName = brokerComponentGroup != null ? brokerComponentGroup.GetType().Name : "Controller";
                this.MinimumMemoryRequired = brokerComponentGroup != null ? brokerComponentGroup.TotalPhysicalMemoryRequired : 5120;
                this.AvailablePhysicalMemory = CoreUtilities.GetTotalPhysicalMemory();

                // For example, 4096 available against 5120 required shows the warning; the flag is
                // set first so the warning appears only once.
                if ((this.AvailablePhysicalMemory < this.MinimumMemoryRequired) && !(this.LowMemoryCheckAlreadyPerformed == true))
                {
                    this.LowMemoryCheckAlreadyPerformed = true;
                    Log.TraceMsg(String.Format(CultureInfo.CurrentCulture, PageStrings.PhysicalMemoryCheck_UIMessage));
                    IDialogHost dialogHost = InstallationEnvironment.Container.Resolve<IDialogHost>();
                    IMessageDialog dlg = InstallationEnvironment.Container.Resolve<IMessageDialog>();
                    Collection<string> dialogButtons = new Collection<string>() { PageStrings.PhysicalMemoryCheck_ButtonLabel };
                    // The dialog offers a single button, and its return value is not read.
                    dlg.ShowMessage(
                        dialogHost,
                        MessageDialogIcon.Warning,
                        PageStrings.PhysicalMemoryCheck_UIMessage,
                        dialogButtons,
                        1);

                    // Log in TraceLog
                    Log.TraceMsg("Required:" + this.MinimumMemoryRequired.ToString(CultureInfo.InvariantCulture) + ",Actual:" + this.AvailablePhysicalMemory.ToString(CultureInfo.InvariantCulture));

                    // Each branch opens and closes a package event tagged with the component name
                    // and available memory, marked either cancel or ignore.
                    if (action == WizardOperation.Cancel)
                    {
                        Log.TraceMsg("Canceling the Wizard");
                        PkgEvent pkgEvent1_cancel = Session.Controller.NewPkgEvent("HW LowMe", "prechk", this.PkgEventComponentName);
                        Session.Controller.ClosePkgEvent(pkgEvent1_cancel, this.AvailablePhysicalMemory, "cancel", true);
                    }
                    else
                    {
                        Log.TraceMsg("Moving within the Wizard");
                        PkgEvent pkgEvent2_ignore = Session.Controller.NewPkgEvent("HW LowMe", "prechk", this.PkgEventComponentName);
                        Session.Controller.ClosePkgEvent(pkgEvent2_ignore, this.AvailablePhysicalMemory, "ignore", false);
                    }
                }
            }

            // The prerequisite list is refreshed on every validation, before the base check runs.
            BaseDataModel.UpdatePrerequisiteList();
            return base.PageValidate(action);
        }

        public override bool WizardCanceled()
        {
            Log.TraceMsg("Wizard Canceled");

            // A cancel event is logged only when validation recorded a shortfall; both values are
            // still 0 before any Next, and 0 < 0 is false, so nothing is logged then.
            if (this.AvailablePhysicalMemory < this.MinimumMemoryRequired)
            {
                // Log in TraceLog
                Log.TraceMsg("Required:" + this.MinimumMemoryRequired.ToString(CultureInfo.InvariantCulture) + ",Actual:" + this.AvailablePhysicalMemory.ToString(CultureInfo.InvariantCulture));
                PkgEvent pkgEvent_cancel = Session.Controller.NewPkgEvent("HW LowMe", "prechk", this.PkgEventComponentName);
                Session.Controller.ClosePkgEvent(pkgEvent_cancel, this.AvailablePhysicalMemory, "cancel", true);
            }

            return base.WizardCanceled();
        }
    }
}
