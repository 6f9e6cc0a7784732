/*
 * Builds the SR feature page: four options (policy console, server, logging, database) are created
 * from user preferences and handed to the base page, and each is bound to an install flag on the
 * SR data model. The page is shown only in Install mode while the SR server group is selected and
 * not already installed. Hiding the page unselects every config option. The logging option stays
 * visible only while the server option is selected, and Next needs at least one selected option.
 * Validation rebuilds the prerequisite list first.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.MetaInstaller.SRComponents.ComponentGroups;
using Obrotro.MetaInstaller.UI.DataModels;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
using Obrotro.MetaInstaller.UI.Resources;
using Obrotro.MetaInstaller.WizardFramework;

#endregion

namespace Obrotro.MetaInstaller.UI.Pages.SR.ViewModels
{
    public sealed class SRFeaturesPageViewModel : FeaturesPageViewModel
    {
        private readonly ComponentGroupViewModel srServer;
        /// <summary>
        /// These fields are static, so every instance shares them, and each call to
        /// CreateListOfOptions overwrites them; IsSelectedChanged reads whichever options were
        /// built last.
        /// </summary>
        private static OptionViewModel _srServerPolicyConsoleOption;
        private static OptionViewModel _srServerServerOption;
        private static OptionViewModel _srServerLoggingOption;
        private static OptionViewModel _srServerDatabaseOption;

        /// <summary>
        /// CreateListOfOptions runs while the base constructor arguments are evaluated, so the
        /// static option fields are set before the constructor body starts.
        /// </summary>
        public SRFeaturesPageViewModel(MainWindowViewModel mainWindowViewModel, SRDataModel dataModel) 
            : base(mainWindowViewModel, dataModel, CreateListOfOptions(dataModel))
        {
            // With a null data model the body is skipped, srServer stays null and Enabled is not
            // set here.
            if (dataModel != null)
            {
                try
                {
                    // Single throws if no group or more than one group is an
                    // SRServerComponentGroup; the catch below then leaves srServer null, and
                    // GetPageState falls back to checking the install mode only.
                    srServer = BaseDataModel.ComponentGroups.Single(x => x.ComponentGroup is SRServerComponentGroup);
                    // Re-evaluates the page state each time the server group's selection changes.
                    RegisterOnPropertyChangedHandler(() => SRServer.IsSelected, () =>
                    {
                        Enabled = GetPageState();
                    });
                }
                catch (Exception)
                {
                    Log.TraceErr("ServerControllerPageViewModel: One or more server component groups not found.");
                }
                // Initial evaluation, which runs even when the lookup above failed.
                Enabled = GetPageState();
            }
        }

        public ComponentGroupViewModel SRServer
        {
            get { return srServer; }
        }
        public SRDataModel SRDataModel
        {
            get { return DataModel as SRDataModel; }
        }

        /// <summary>
        /// Logging depends on the server option. For example, unselecting the server option also
        /// unselects and hides logging, and Next then stays enabled only if the policy console or
        /// database option is still selected.
        /// </summary>
        public override void IsSelectedChanged(OptionViewModel option)
        {
            if (_srServerServerOption.IsSelected)
            {
                _srServerLoggingOption.Visible = true;
            }
            else
            {
                _srServerLoggingOption.IsSelected = false;
                _srServerLoggingOption.Visible = false;
            }
            NextButtonEnabled = SRDataModel.ConfigOptions.Any(component => component.IsSelected);
            base.IsSelectedChanged(option);
        }

        private static IEnumerable<OptionViewModel> CreateListOfOptions(SRDataModel dataModel)
        {
            // Each option's default selection comes from the saved user preferences.
            var selectPolicyConsoleByDefault = InstallationEnvironment.UserPrefs.InstallSRPolicyConsole;
            var selectServerByDefault = InstallationEnvironment.UserPrefs.InstallSRServer;
            var selectLoggingByDefault = InstallationEnvironment.UserPrefs.InstallSRLogging;
            var selectDatabaseByDefault = InstallationEnvironment.UserPrefs.InstallSRDatabase;

            var options = new List<OptionViewModel>();

            // Each option receives an expression naming its data model flag, its display strings,
            // the data model and its default selection; FirewallName is set from the matching
            // summary string.
            _srServerPolicyConsoleOption = new OptionViewModel(() => dataModel.InstallSRServerPolicyConsole,
                                                           PageStrings.SRFeaturePage_InstallServerPolicyConsole,
                                                           PageStrings.SRFeaturePage_InstallServerPolicyConsole_Description,
                                                           dataModel, selectPolicyConsoleByDefault)
                                         {
                                             FirewallName = PageStrings.SRFeaturePage_InstallServerPolicyConsole_SummaryName,
                                         };
            options.Add(_srServerPolicyConsoleOption);

            _srServerServerOption = new OptionViewModel(() => dataModel.InstallSRServerServer,
                                                      PageStrings.SRFeaturePage_InstallServerServer,
                                                      PageStrings.SRFeaturePage_InstallServerServer_Description, dataModel,
                                                      selectServerByDefault)
                                    {
                                        FirewallName = PageStrings.SRFeaturePage_InstallServerServer_SummaryName,
                                    };
            options.Add(_srServerServerOption);

            _srServerLoggingOption = new OptionViewModel(() => dataModel.InstallSRServerLogging,
                                                       PageStrings.SRFeaturePage_InstallServerLogging,
                                                       PageStrings.SRFeaturePage_InstallServerLogging_Description, dataModel,
                                                       selectLoggingByDefault)
                                     {
                                         FirewallName = PageStrings.SRFeaturePage_InstallServerLogging_SummaryName,
                                     };
            options.Add(_srServerLoggingOption);

            _srServerDatabaseOption = new OptionViewModel(() => dataModel.InstallSRServerDatabase,
                                                       PageStrings.SRFeaturePage_InstallServerDatabase,
                                                       PageStrings.SRFeaturePage_InstallServerDatabase_Description, dataModel,
                                                       selectDatabaseByDefault)
                                     {
                                         FirewallName = PageStrings.SRFeaturePage_InstallServerDatabase_SummaryName,
                                     };
            options.Add(_srServerDatabaseOption);

            return options;
        }

        /// <summary>
        /// Rebuilds the data model's prerequisite list before the base validation runs.
        /// </summary>
        public override Result PageValidate(WizardOperation action)
        {
            this.BaseDataModel.UpdatePrerequisiteList();
            return base.PageValidate(action);
        }

        /// <summary>
        /// Determines whether the MetaInstaller functionality described by the current page is available to be shown.
        /// </summary>
        /// <returns>true if the current page is enabled, false otherwise.</returns>
        public override bool GetPageState()
        {
            if (srServer != null)
            {
                // Example: in Install mode with the server group selected and
                // InstallationStatus(false) not Installed, the page is enabled; if the server is
                // already Installed, the page is disabled.
                bool bEnabled = InstallationEnvironment.InstallationMode == InstallMode.Install
                            && SRServer.IsSelected && srServer.ComponentGroup.InstallationStatus(false) != InstallState.Installed;

                if (!bEnabled)
                {
                    // A disabled page must not keep features selected, so every config option is
                    // cleared.
                    foreach (OptionViewModel option in SRDataModel.ConfigOptions)
                    {
                        option.IsSelected = false;
                    }
                }

                return bEnabled;
            }

            // Without a server group view model, only the install mode decides.
            return InstallationEnvironment.InstallationMode == InstallMode.Install;
        }
    }
}
