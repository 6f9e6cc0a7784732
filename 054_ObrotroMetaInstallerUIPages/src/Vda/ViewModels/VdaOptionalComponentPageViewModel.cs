/*
 * Builds and drives the wizard page that offers optional VDA components, and turns the user's
 * choices into component-group membership. Construction runs CreateListOfOptions, which creates
 * one OptionViewModel per component and stores each in a static field. It lists only those the
 * machine can install, and marks already-installed ones as chosen in UserPrefs. PageActivate sets
 * the page title from the environment mode, which it may first reload from the registry, and when
 * the mode is new it clears the choices and, on a forward move, applies mode-based defaults.
 * PageValidate removes the optional components from the first XDS or RDS group and adds back those
 * whose UserPrefs flag is set. The UserPrefs flags are the state shared between these steps, and
 * the option view models and the last-seen mode are static, so they outlive a single page
 * instance.
 */
namespace Obrotro.MetaInstaller.UI.Pages.Vda.ViewModels
{
    using System.Collections.Generic;
    using System.Linq;

    using Obrotro.MetaInstaller.UI.DataModels;
    using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
    using Obrotro.MetaInstaller.UI.Resources;
    using Obrotro.MetaInstaller.Vda.Components;
    using Obrotro.MetaInstaller.Vda.ComponentGroups;
    using Obrotro.MetaInstaller.WizardFramework;

    /// <summary>
    /// Page view model whose enabled state, title and default selections depend on install mode,
    /// environment mode and which component group is available. Default selection happens in
    /// PageActivate; group contents are settled in PageValidate.
    /// </summary>
    public sealed class VdaOptionalComponentPageViewModel : OptionalComponentPageViewModel
    {

        #region Fields
        /// <summary>
        /// Static handles to each option, assigned in CreateListOfOptions whether or not the option
        /// ends up in ListOfOptions, so PageActivate and PageValidate can reach them directly.
        /// _aPPvComponent and _uplComponent are assigned only on the virtual-machine path, and
        /// every later use checks for null.
        /// </summary>
        private static OptionViewModel _aPPvComponent;
        private static OptionViewModel _upmComponent;
        private static OptionViewModel _upmVdaPluginComponent;
        private static OptionViewModel _mpsComponent;
        private static OptionViewModel _uplComponent;
        private static OptionViewModel _supportabilityToolsComponent;

        /// <summary>
        /// Environment mode seen at the end of the last PageActivate; null until the page has been
        /// activated once, and shared across instances because it is static.
        /// </summary>
        private static VdaEnvironment? PreviouslySelectedEnvMode { get; set; }

        /// <summary>
        /// True when no mode has been recorded yet or the current UserPrefs mode differs from the
        /// recorded one. Example: the first activation gives true; after an activation in
        /// MasterImageMcs, activating again in MasterImageMcs gives false, while switching to
        /// MasterImagePvs gives true.
        /// </summary>
        private static bool IsNewEnvironmentMode
        {
            get
            {
                if (PreviouslySelectedEnvMode != null && PreviouslySelectedEnvMode == InstallationEnvironment.UserPrefs.VdaEnvironmentMode)
                    return false;

                return true;
            }
        }
        #endregion

        #region Constructors and Setup Methods
        /// <summary>
        /// The option list comes from a static helper because it is a base-constructor argument and
        /// so is built before any instance state exists; GetPageState reads ListOfOptions, so it
        /// runs only after the base constructor has received that list.
        /// </summary>
        public VdaOptionalComponentPageViewModel(MainWindowViewModel mainWindowViewModel, VdaDataModel dataModel)
            : base(mainWindowViewModel, dataModel, CreateListOfOptions(dataModel))
        {
            Enabled = GetPageState();
        }

        /// <summary>
        /// Each option is bound to a Select property of the data model through a lambda and then
        /// checked against the component manager. An installed version sets the matching UserPrefs
        /// flag to true and normally keeps the option off the list; otherwise the option is listed
        /// only if CanInstallOnThisMachine agrees. The result may be empty when nothing qualifies.
        /// </summary>
        private static IEnumerable<OptionViewModel> CreateListOfOptions(VdaDataModel dataModel)
        {
            List<OptionViewModel> returnList = new List<OptionViewModel>();

            // Determine whether InstallationEnvironment is VM of PC
            if (InstallationEnvironment.UserPrefs.IsVirtualMachine)
            {
                // Add APPvComponent to Optional Component List
                _aPPvComponent = new OptionViewModel(
                                         () => dataModel.SelectAppVComponent,
                                         PageStrings.OptionalComponentVdaPage_AppVDescription,
                                         PageStrings.OptionalComponentVdaPage_AppVTitle,
                                         dataModel)
                                     { MoreInfoViewModel = new MoreInfoViewModel(PageStrings.AppVInfo_Text, string.Empty, string.Empty) };
                var aPPvComponent = InstallationEnvironment.Manager.GetComponent(typeof(APPvComponent));
                if (aPPvComponent.AVersionIsInstalled)
                {
                    // An installed version counts as chosen, so unless the flag is cleared later,
                    // PageValidate adds this component to the group even though its option is not
                    // listed.
                    InstallationEnvironment.UserPrefs.OptionalComponentAPPvComponent = true;
                }
                else if (aPPvComponent.CanInstallOnThisMachine())
                {
                    returnList.Add(_aPPvComponent);
                }
            }

            if (InstallationEnvironment.UserPrefs.IsVirtualMachine)
            {
                // Add UplComponent to OptionalComponentList
                var uplComponent = InstallationEnvironment.Manager.GetComponent(typeof(UplComponent));
                // IsDeprecated is set explicitly to false for this option only.
                _uplComponent = new OptionViewModel(
                                        () => dataModel.SelectUplComponent,
                                        PageStrings.OptionalComponentVdaPage_UPLDescription,
                                        PageStrings.OptionalComponentVdaPage_UPLTitle,
                                        dataModel)
                                    {
                                        MoreInfoViewModel = new MoreInfoViewModel(PageStrings.UPLInfo_Text, string.Empty, string.Empty),
                                        IsDeprecated = false
                                    };

                // Unlike the other components, this is a plain if rather than part of an if/else
                // chain: the flag is set for an installed version and the CanInstallOnThisMachine
                // test below still runs, so an installed and installable UplComponent is both
                // flagged and listed.
                if (uplComponent.AVersionIsInstalled)
                {
                    InstallationEnvironment.UserPrefs.OptionalComponentUplComponent = true;
                }

                if (uplComponent.CanInstallOnThisMachine())
                {
                    returnList.Add(_uplComponent);
                }
            }

            // Add SupportabilityToolsComponent to Optional Component List
            _supportabilityToolsComponent = new OptionViewModel(
                                                        () => dataModel.SelectSupportabilityToolsComponent,
                                                        PageStrings.OptionalComponentVdaPage_SupportabilityToolsDescription,
                                                        PageStrings.OptionalComponentVdaPage_SupportabilityToolsTitle,
                                                        dataModel)
                                                    { MoreInfoViewModel = new MoreInfoViewModel(PageStrings.SupportabilityToolsInfo_Text, string.Empty, string.Empty) };
            // Not limited to virtual machines; this and the following components use the same
            // installed-or-installable rule on every machine.
            var supportabilityToolsComponent = InstallationEnvironment.Manager.GetComponent(typeof(SupportabilityToolsComponent));
            if (supportabilityToolsComponent.AVersionIsInstalled)
            {
                InstallationEnvironment.UserPrefs.OptionalComponentSupportabilityTools = true;
            }
            else if (supportabilityToolsComponent.CanInstallOnThisMachine())
            {
                returnList.Add(_supportabilityToolsComponent);
            }

            // Add UpmComponent to OptionalComponentList
            _upmComponent = new OptionViewModel(
                                    () => dataModel.SelectUpmComponent,
                                    PageStrings.OptionalComponentVdaPage_UpmDescription,
                                    PageStrings.OptionalComponentVdaPage_UpmTitle,
                                    dataModel)
                                { MoreInfoViewModel = new MoreInfoViewModel(PageStrings.UpmInfo_Text, string.Empty, string.Empty) };
            var upmComponent = InstallationEnvironment.Manager.GetComponent(typeof(UpmComponent));
            if (upmComponent.AVersionIsInstalled)
            {
                InstallationEnvironment.UserPrefs.OptionalComponentUpmComponent = true;
            }
            else if (upmComponent.CanInstallOnThisMachine())
            {
                returnList.Add(_upmComponent);
            }

            // Add UpmVdaPluginComponent to OptionalComponentList
            _upmVdaPluginComponent = new OptionViewModel(
                                                 () => dataModel.SelectUpmVdaPluginComponent,
                                                 PageStrings.OptionalComponentVdaPage_UpmVdaPluginDescription,
                                                 PageStrings.OptionalComponentVdaPage_UpmVdaPluginTitle,
                                                 dataModel);
            // This option and the Mps one get no MoreInfoViewModel here, and PageValidate
            // null-checks that property before hiding it.
            var upmVdaPluginComponent = InstallationEnvironment.Manager.GetComponent(typeof(UpmVdaPluginComponent));
            if (upmVdaPluginComponent.AVersionIsInstalled)
            {
                InstallationEnvironment.UserPrefs.OptionalComponentUpmVdaPluginComponent = true;
            }
            else if (upmVdaPluginComponent.CanInstallOnThisMachine())
            {
                returnList.Add(_upmVdaPluginComponent);
            }

            // Add MpsComponent to OptionalComponentList
            _mpsComponent = new OptionViewModel(
                            () => dataModel.SelectMpsComponent,
                            PageStrings.OptionalComponentVdaPage_MpsDescription,
                            PageStrings.OptionalComponentVdaPage_MpsTitle,
                            dataModel);
            var mpsComponent = InstallationEnvironment.Manager.GetComponent(typeof(MpsComponent));
            if (mpsComponent.AVersionIsInstalled)
            {
                InstallationEnvironment.UserPrefs.OptionalComponentMpsComponent = true;
            }
            else if (mpsComponent.CanInstallOnThisMachine())
            {
                returnList.Add(_mpsComponent);
            }
            // Options appear in the returned list in this order: APPvComponent and UplComponent on
            // virtual machines only, then SupportabilityToolsComponent, UpmComponent,
            // UpmVdaPluginComponent and MpsComponent.
            return returnList;
        }
        #endregion

        #region Method Overrides
        /// <summary>
        /// Combines the base state with three more conditions, all of which must hold: the install
        /// mode is neither Auto nor Extract, at least one option is enabled or selected, and the
        /// relevant ICA component can be installed.
        /// </summary>
        public override bool GetPageState()
        {
            var enabled = base.GetPageState();
            // Optional Component Page will be disabled when running in silent install mode
            if (InstallationEnvironment.InstallationMode == InstallMode.Auto || InstallationEnvironment.InstallationMode == InstallMode.Extract)
                enabled = false;
            // This check ensures that there are optional components to install and that the IcaTs component can also be installed
            if (ListOfOptions != null)
            {
                var hasAtLeastOneOptionalComponent = ListOfOptions.Any(option => option.Enabled);
                var aComponentIsSelected = ListOfOptions.Any(option => option.IsSelected);
                // Example: two options with Enabled false, false and IsSelected false, true give
                // false || true, so the page stays enabled if the other checks pass; an empty list
                // makes both Any calls false and disables the page.
                enabled = enabled && (hasAtLeastOneOptionalComponent || aComponentIsSelected);
            }

            // IcaWS.ServerVdaInstallation picks which component must be installable: IcaTS when it
            // is true, IcaWS otherwise. The cast gives both branches of the conditional a common
            // type.
            var componentIcaTs = IcaWS.ServerVdaInstallation
                                     ? (InstallableComponent)InstallationEnvironment.Manager.GetComponent<IcaTS>()
                                     : InstallationEnvironment.Manager.GetComponent<IcaWS>();
            // Short-circuit evaluation means CanInstallOnThisMachine is not called when enabled is
            // already false.
            return enabled && (componentIcaTs.CanInstallOnThisMachine());
        }

        /// <summary>
        /// Refreshes the environment mode and title, resets and defaults the selections under the
        /// navigation conditions below, records the mode, then hands over to the base.
        /// </summary>
        public override Result PageActivate(WizardOperation action)
        {
            // A stored VdaEnvironment registry value overrides the mode in UserPrefs; it is read
            // before IsNewEnvironmentMode is evaluated, so a change made through the registry
            // counts as a new mode.
            if (RegistryUtilities.CheckRegKeyRegValueExists("Software\\Obrotro\\MetaInstall\\", "VdaEnvironment"))
            {
                // The value is unboxed as int before the enum cast, so it has to be stored as a
                // 32-bit integer value.
                var val = (int)RegistryUtilities.GetRegValue("Software\\Obrotro\\MetaInstall\\", "VdaEnvironment");
                InstallationEnvironment.UserPrefs.VdaEnvironmentMode = (VdaEnvironment)val;
            }

            // Title precedence is MCS master image, then PVS master image, then server OS with the
            // brokered title, else the remote title; a server OS in MCS mode therefore gets the
            // MCS title.
            if (InstallationEnvironment.UserPrefs.VdaEnvironmentMode == VdaEnvironment.MasterImageMcs)
            {
                PageTitle = PageStrings.OptionalComponentPage_PageTitle_Mcs;
            }
            else if (InstallationEnvironment.UserPrefs.VdaEnvironmentMode == VdaEnvironment.MasterImagePvs)
            {
                PageTitle = PageStrings.OptionalComponentPage_PageTitle_Pvs;
            }
            else if (CoreUtilities.IsVdaServerOS)
            {
                PageTitle = PageStrings.OptionalComponentPage_PageTitle_Brokered;
            }
            else
            {
                PageTitle = PageStrings.OptionalComponentPage_PageTitle_Remote;
            }

            // Going Back with a changed or first-seen mode only clears the choices; no defaults
            // are applied on this path.
            if (action == WizardOperation.Back && IsNewEnvironmentMode) 
            {
                // reset optional component to unchecked state in case component page is hidden.
                ClearAllOptionalComponents();
            }

            // Defaults are applied only on a fresh install, only when moving Next, and only when
            // the mode differs from the one recorded last time. Returning with the same mode keeps
            // what the user picked.
            if (!InstallationEnvironment.Upgrading && action == WizardOperation.Next && IsNewEnvironmentMode)
            {
                // Turning optional components off initially as per design.
                ClearAllOptionalComponents();

                // Set Selected State and Hide and Show UPM Blessed Plugins
                foreach( var group in InstallationEnvironment.AvailableInstallationGroups )
                {
                    // Only the first group in AvailableInstallationGroups that is an
                    // XdsComponentGroup or RdsComponentGroup gets defaults, because the break
                    // after each branch ends the loop.
                    if( group is XdsComponentGroup )
                    {
                        // In MCS mode UpmComponent, UpmVdaPluginComponent, MpsComponent and
                        // SupportabilityToolsComponent are selected, each only if its option
                        // exists and is Enabled; MPS is also hidden, so it stays chosen without
                        // being shown.
                        if (InstallationEnvironment.UserPrefs.VdaEnvironmentMode == VdaEnvironment.MasterImageMcs)
                        {
                            // The chained assignment sets IsSelected to true and stores that same
                            // true in UserPrefs, keeping the view and the flag in step.
                            if (_upmComponent != null && _upmComponent.Enabled)
                                InstallationEnvironment.UserPrefs.OptionalComponentUpmComponent = _upmComponent.IsSelected = true; // Select UpmComponent if MCS
                            if (_upmVdaPluginComponent != null && _upmVdaPluginComponent.Enabled)
                                InstallationEnvironment.UserPrefs.OptionalComponentUpmVdaPluginComponent = _upmVdaPluginComponent.IsSelected = true; // Select UpmVdaPluginComponent if MCS
                            if (_mpsComponent != null && _mpsComponent.Enabled)
                            {
                                InstallationEnvironment.UserPrefs.OptionalComponentMpsComponent = _mpsComponent.IsSelected = true;
                                _mpsComponent.Visible = false;
                            }
                            if (_supportabilityToolsComponent != null && _supportabilityToolsComponent.Enabled)
                                InstallationEnvironment.UserPrefs.OptionalComponentSupportabilityTools = _supportabilityToolsComponent.IsSelected = true; // Select SupportabilityToolsComponent if MCS
                        }
                        else if (InstallationEnvironment.UserPrefs.VdaEnvironmentMode == VdaEnvironment.MasterImagePvs)
                        {
                            // PVS mode selects the same options as MCS except MPS, which is hidden
                            // and left unchosen.
                            if (_upmComponent != null && _upmComponent.Enabled)
                                InstallationEnvironment.UserPrefs.OptionalComponentUpmComponent = _upmComponent.IsSelected = true; // Select UpmComponent if PVS
                            if (_upmVdaPluginComponent != null && _upmVdaPluginComponent.Enabled)
                                InstallationEnvironment.UserPrefs.OptionalComponentUpmVdaPluginComponent = _upmVdaPluginComponent.IsSelected = true; // Select UpmVdaPluginComponent if PVS
                            if (_mpsComponent != null && _mpsComponent.Enabled)
                                InstallationEnvironment.UserPrefs.OptionalComponentMpsComponent = _mpsComponent.Visible = false; // Hide MpsComponent
                            if (_supportabilityToolsComponent != null && _supportabilityToolsComponent.Enabled)
                                InstallationEnvironment.UserPrefs.OptionalComponentSupportabilityTools = _supportabilityToolsComponent.IsSelected = true; // Select SupportabilityToolsComponent if PVS
                        }
                        else
                        {
                            // Any other mode only hides MPS and leaves its flag false.
                            if (_mpsComponent != null && _mpsComponent.Enabled)
                                InstallationEnvironment.UserPrefs.OptionalComponentMpsComponent = _mpsComponent.Visible = false; // Hide MpsComponent
                        }
                        break;
                    }

                    // Same defaults as the XDS branch, reached when the first matching group is an
                    // RdsComponentGroup.
                    if (group is RdsComponentGroup)
                    {
                        if (InstallationEnvironment.UserPrefs.VdaEnvironmentMode == VdaEnvironment.MasterImageMcs)
                        {
                            if (_upmComponent != null && _upmComponent.Enabled)
                                InstallationEnvironment.UserPrefs.OptionalComponentUpmComponent = _upmComponent.IsSelected = true; // Select UpmComponent if MCS
                            if (_upmVdaPluginComponent != null && _upmVdaPluginComponent.Enabled)
                                InstallationEnvironment.UserPrefs.OptionalComponentUpmVdaPluginComponent = _upmVdaPluginComponent.IsSelected = true; // Select UpmVdaPluginComponent if MCS
                            if (_mpsComponent != null && _mpsComponent.Enabled)
                            {
                                InstallationEnvironment.UserPrefs.OptionalComponentMpsComponent = _mpsComponent.IsSelected = true;
                                _mpsComponent.Visible = false;
                            }
                            if (_supportabilityToolsComponent != null && _supportabilityToolsComponent.Enabled)
                                InstallationEnvironment.UserPrefs.OptionalComponentSupportabilityTools = _supportabilityToolsComponent.IsSelected = true; // Select SupportabilityToolsComponent if MCS
                        }
                        else if (InstallationEnvironment.UserPrefs.VdaEnvironmentMode == VdaEnvironment.MasterImagePvs)
                        {
                            if (_upmComponent != null && _upmComponent.Enabled)
                                InstallationEnvironment.UserPrefs.OptionalComponentUpmComponent = _upmComponent.IsSelected = true; // Select UpmComponent if PVS
                            if (_upmVdaPluginComponent != null && _upmVdaPluginComponent.Enabled)
                                InstallationEnvironment.UserPrefs.OptionalComponentUpmVdaPluginComponent = _upmVdaPluginComponent.IsSelected = true; // Select UpmVdaPluginComponent if PVS
                            // Three-way chain: IsSelected, Visible and the UserPrefs flag all
                            // become false.
                            if (_mpsComponent != null && _mpsComponent.Enabled)
                                InstallationEnvironment.UserPrefs.OptionalComponentMpsComponent = _mpsComponent.IsSelected = _mpsComponent.Visible = false; // Hide MpsComponent
                            if (_supportabilityToolsComponent != null && _supportabilityToolsComponent.Enabled)
                                InstallationEnvironment.UserPrefs.OptionalComponentSupportabilityTools = _supportabilityToolsComponent.IsSelected = true; // Select SupportabilityToolsComponent if PVS
                        }
                        else
                        {
                            if (_mpsComponent != null && _mpsComponent.Enabled)
                                InstallationEnvironment.UserPrefs.OptionalComponentMpsComponent = _mpsComponent.Visible = false;  // Hide MpsComponent
                        }
                        break;
                    }
                }
            }

            // Recorded after both IsNewEnvironmentMode checks, so those checks compare against the
            // mode of the previous activation, not this one.
            PreviouslySelectedEnvMode = InstallationEnvironment.UserPrefs.VdaEnvironmentMode;
            
            base.PageActivate(action);

            // The base result is ignored; this method returns Success regardless.
            return Result.Success;
        }

        /// <summary>
        /// Deselects every option in ListOfOptions and sets all six UserPrefs optional-component
        /// flags to false.
        /// </summary>
        private void ClearAllOptionalComponents() 
        {
            foreach (var element in ListOfOptions)
            {
                element.IsSelected = false;
            }

            InstallationEnvironment.UserPrefs.OptionalComponentAPPvComponent = false;
            InstallationEnvironment.UserPrefs.OptionalComponentUpmComponent = false;
            InstallationEnvironment.UserPrefs.OptionalComponentUpmVdaPluginComponent = false;
            InstallationEnvironment.UserPrefs.OptionalComponentMpsComponent = false;
            InstallationEnvironment.UserPrefs.OptionalComponentUplComponent = false;
            InstallationEnvironment.UserPrefs.OptionalComponentSupportabilityTools = false;
        }

        /// <summary>
        /// Rebuilds the optional part of the component group from the UserPrefs flags, hides the
        /// more-info panels, updates prerequisites and returns the base validation result.
        /// </summary>
        public override Result PageValidate(WizardOperation action)
        {
            // The APPvComponent, UpmComponent, UplComponent, UpmVdaPluginComponent, MpsComponent are managed here instead of in SelectCorrectComponentsForInstall
            // because they are optional components only, so they do not appear in the summary page list unless they are selected.

            // Remove Optional Components from XDS Component Group as necessary
            // and remove and then add back the others in case selections are changed when coming Back from a later page
            foreach (var group in InstallationEnvironment.AvailableInstallationGroups)
            {
                // As in PageActivate, only the first XdsComponentGroup or RdsComponentGroup found
                // is changed.
                if (group is XdsComponentGroup)
                {
                    // Every optional component is removed first and only the flagged ones are
                    // added back, so revisiting the page does not add a component twice and a
                    // choice cleared on a later visit drops out of the group.
                    group.Components.Remove(InstallationEnvironment.Manager.GetComponent(typeof(APPvComponent)));
                    group.Components.Remove(InstallationEnvironment.Manager.GetComponent(typeof(UpmComponent)));
                    group.Components.Remove(InstallationEnvironment.Manager.GetComponent(typeof(UpmVdaPluginComponent)));
                    group.Components.Remove(InstallationEnvironment.Manager.GetComponent(typeof(MpsComponent)));
                    group.Components.Remove(InstallationEnvironment.Manager.GetComponent(typeof(UplComponent)));
                    group.Components.Remove(InstallationEnvironment.Manager.GetComponent(typeof(SupportabilityToolsComponent)));

                    if (InstallationEnvironment.UserPrefs.OptionalComponentAPPvComponent)
                    {
                        // Add APPvComponent to XdsComponentGroup
                        group.Components.Add(InstallationEnvironment.Manager.GetComponent(typeof(APPvComponent)));
                    }
                    if (InstallationEnvironment.UserPrefs.OptionalComponentUpmComponent)
                    {
                        // Add UpmComponent to XdsComponentGroup
                        group.Components.Add(InstallationEnvironment.Manager.GetComponent(typeof(UpmComponent)));
                    }
                    if (InstallationEnvironment.UserPrefs.OptionalComponentUpmVdaPluginComponent)
                    {
                        // Add UpmVdaPluginComponent to XdsComponentGroup
                        group.Components.Add(InstallationEnvironment.Manager.GetComponent(typeof(UpmVdaPluginComponent)));
                    }
                    if (InstallationEnvironment.UserPrefs.OptionalComponentMpsComponent)
                    {
                        // Add MpsComponent to XdsComponentGroup
                        group.Components.Add(InstallationEnvironment.Manager.GetComponent(typeof(MpsComponent)));
                    }
                    // UplComponent joins the XDS group only when InstallationEnvironment.IsX64()
                    // is true, even if its flag is set.
                    if (InstallationEnvironment.UserPrefs.OptionalComponentUplComponent && InstallationEnvironment.IsX64())
                    {
                        // Add UplComponent to XdsComponentGroup
                        group.Components.Add(InstallationEnvironment.Manager.GetComponent(typeof(UplComponent)));
                    }
                    if (InstallationEnvironment.UserPrefs.OptionalComponentSupportabilityTools)
                    {
                        // Add SupportabilityToolsComponent to XdsComponentGroup
                        group.Components.Add(InstallationEnvironment.Manager.GetComponent(typeof(SupportabilityToolsComponent)));
                    }
                    // Stops after the first matching group, as in PageActivate.
                    break;
                }

                if (group is RdsComponentGroup)
                {
                    // UplComponent is neither removed nor added in this branch, so its membership
                    // in an RDS group is left as it was.
                    group.Components.Remove(InstallationEnvironment.Manager.GetComponent(typeof(APPvComponent)));
                    group.Components.Remove(InstallationEnvironment.Manager.GetComponent(typeof(UpmComponent)));
                    group.Components.Remove(InstallationEnvironment.Manager.GetComponent(typeof(UpmVdaPluginComponent)));
                    group.Components.Remove(InstallationEnvironment.Manager.GetComponent(typeof(MpsComponent)));
                    // UplComponent is not allowed on any RdsComponentGroup installs
                    group.Components.Remove(InstallationEnvironment.Manager.GetComponent(typeof(SupportabilityToolsComponent)));

                    if (InstallationEnvironment.UserPrefs.OptionalComponentAPPvComponent)
                    {
                        // Add APPvComponent to RdsComponentGroup
                        group.Components.Add(InstallationEnvironment.Manager.GetComponent(typeof(APPvComponent)));
                    }
                    if (InstallationEnvironment.UserPrefs.OptionalComponentUpmComponent)
                    {
                        // Add UpmComponent to RdsComponentGroup
                        group.Components.Add(InstallationEnvironment.Manager.GetComponent(typeof(UpmComponent)));
                    }
                    if (InstallationEnvironment.UserPrefs.OptionalComponentUpmVdaPluginComponent)
                    {
                        // Add UpmVdaPluginComponent to RdsComponentGroup
                        group.Components.Add(InstallationEnvironment.Manager.GetComponent(typeof(UpmVdaPluginComponent)));
                    }
                    if (InstallationEnvironment.UserPrefs.OptionalComponentMpsComponent)
                    {
                        // Add MpsComponent to RdsComponentGroup
                        group.Components.Add(InstallationEnvironment.Manager.GetComponent(typeof(MpsComponent)));
                    }
                    if (InstallationEnvironment.UserPrefs.OptionalComponentSupportabilityTools)
                    {
                        // Add SupportabilityToolsComponent to RdsComponentGroup
                        group.Components.Add(InstallationEnvironment.Manager.GetComponent(typeof(SupportabilityToolsComponent)));
                    }
                    break;
                }
            }

            // Each more-info panel is hidden before leaving the page; the null checks cover
            // options not created off the virtual-machine path and options that may have no
            // MoreInfoViewModel.
            if (_aPPvComponent != null && _aPPvComponent.MoreInfoViewModel != null)
            {
                _aPPvComponent.MoreInfoViewModel.IsVisible = false;
            }
            if (_upmComponent != null && _upmComponent.MoreInfoViewModel != null)
            {
                _upmComponent.MoreInfoViewModel.IsVisible = false;
            }
            if (_upmVdaPluginComponent != null && _upmVdaPluginComponent.MoreInfoViewModel != null)
            {
                _upmVdaPluginComponent.MoreInfoViewModel.IsVisible = false;
            }
            if (_mpsComponent != null && _mpsComponent.MoreInfoViewModel != null)
            {
                _mpsComponent.MoreInfoViewModel.IsVisible = false;
            }
            if (_uplComponent != null && _uplComponent.MoreInfoViewModel != null)
            {
                _uplComponent.MoreInfoViewModel.IsVisible = false;
            }
            if (_supportabilityToolsComponent != null && _supportabilityToolsComponent.MoreInfoViewModel != null)
            {
                _supportabilityToolsComponent.MoreInfoViewModel.IsVisible = false;
            }

            // Runs after the group has been rewritten and before the base validation.
            BaseDataModel.UpdatePrerequisiteList();
            return base.PageValidate(action);
        }
        #endregion

    }
}
