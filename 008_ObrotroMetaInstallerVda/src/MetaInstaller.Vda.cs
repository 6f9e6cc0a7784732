/*
 * Runs the VDA setup executable: Main hands the arguments to an application subclass, returns its
 * exit code, and after an install also writes a verification-test registry entry. The application
 * subclass supplies the VDA-specific pieces the base installer asks for: the old install location,
 * the incompatible MSI products, the default component groups chosen by OS type, the startup
 * checks, command-line validation and the wizard view model. Command-line handling goes through a
 * parser subclass. Its PreParse looks for the server-VDI switch in the raw arguments, and its
 * Parse sends each switch to a callback that writes into InstallationEnvironment.UserPrefs. Most
 * state lives in the static InstallationEnvironment, so later steps see what parsing and earlier
 * checks stored there, such as the optimize flag that the VM check can clear.
 */
using System;
using Obrotro.MetaInstaller.Vda.ComponentGroups;
using System.Collections.Generic;
using Obrotro.MetaInstaller.Vda.Properties;
using System.Collections.ObjectModel;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
using Obrotro.MetaInstaller.UI.Pages.Common.Views;
using Obrotro.MetaInstaller.Vda.Components;
using Obrotro.MetaInstaller.UI;
using Obrotro.MetaInstaller.UI.Pages.Vda.ViewModels;
using Obrotro.MetaInstaller.WizardFramework;
using System.Collections;
using System.Linq;
using Obrotro.MetaInstaller.Exceptions;
using System.Globalization;
using Obrotro.MetaInstaller.UI.DataModels;
using System.IO;
using Microsoft.Win32;
using CoreResources = Obrotro.MetaInstaller.Properties.Resources;

namespace Obrotro.MetaInstaller.Vda
{
    /// <summary>
    /// Main entry class for the unified installer
    /// </summary>
    public static class MetaInstallerVda
    {
        /// <summary>
        /// Main entry point for the VDA setup executable
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // The same argument array goes to both the constructor and Main. The base class may
            // use it in both places, so both calls need it.
            var app = new MetainstallerVdaApplication(args);
            var exitCode = app.Main(args);
            // InstallationMode is read only after app.Main has finished, so a mode changed during
            // parsing (for example /RECONFIGURE) is the one tested here. The post-install steps
            // run for Install mode whatever the exit code is.
            if (InstallationEnvironment.InstallationMode == InstallMode.Install)
            {
                // This is the first use of MsiInstallationStatusRegistryEntry, so its static
                // fields are initialised now. That means the install directory is read from
                // UserPrefs after parsing has had a chance to set it.
                MsiInstallationStatusRegistryEntry.AddRegistryEntry();
                CoreUtilities.RemovedHadronFiles(exitCode);
            }
            return exitCode;
        }
    }

    /// <summary>
    /// MetaInstaller application class. Overrides base methods as required
    /// </summary>
    public class MetainstallerVdaApplication : MetaInstallerApplication
    {
        /// <summary>
        /// Tells the base class which product's registry key to use. Here it is always the VDA one.
        /// </summary>
        protected override ProductName RegKeyProductName
        {
            get { return ProductName.Vda; }
        }

        public MetainstallerVdaApplication(string[] args) : base(args)
        {
        }

        /// <summary>
        /// Search and detect another instance of the MetaInstaller either RalveVan, XenApp
        /// </summary>
        /// <returns></returns>
        protected override string SearchOldInstallLocations()
        {
            // Picks the server (IcaTS) or workstation (IcaWS) component's old location from the OS
            // type of the machine.
            return CoreUtilities.IsVdaServerOS ? IcaTS.OldInstallLocation : IcaWS.OldInstallLocation;
        }

        /// <summary>
        /// Shows the Add/Remove Programs page and returns the mode chosen by the user
        /// </summary>
        /// <returns></returns>
        public override InstallMode? ShowArpPage()
        {
            // VdaSetup is set before the view is built, so the page binds to a view model that is
            // already in VDA mode.
            var viewModel = new ARPPageViewModel
            {
                VdaSetup = true
            };
            var view = new ARPPageView
            {
                DataContext = viewModel
            };

            // The splash screen is hidden only once the dialog has loaded, so something is always
            // on screen in between. Clearing NoSplashScreen makes sure the ShowSplashScreen call
            // below is not suppressed.
            view.Loaded += (sender, args) =>
            {
                // Hide it so that user doesn't see
                HideSplashScreen();
                InstallationEnvironment.UserPrefs.NoSplashScreen = false;
            };

            // ShowDialog blocks until the user closes the page. The lines after it run only then.
            view.ShowDialog();

            // Show the splash screen again
            ShowSplashScreen();

            // Whatever mode the view model holds is returned as it is. Because the type is
            // nullable, callers must handle a null result.
            return viewModel.Result;
        }

        protected override Collection<ProductMsiInfo> CreateIncompatibleProductsList()
        {
            // Each entry spans MsiVersion.Min to MsiVersion.Max, so any installed version of these
            // four upgrade codes counts as incompatible.
            var list = new Collection<ProductMsiInfo>
            {
                new ProductMsiInfo
                {
                    UpgradeCode = new Guid("{0A4BBEEF-2958-44C8-9EF7-4C2C0ADC3D6E}"),
                    MinVersion = MsiVersion.Min,
                    MaxVersion = MsiVersion.Max
                },
                new ProductMsiInfo
                {
                    UpgradeCode = new Guid(InstallationManager.MpsXenAppUpgradeCode),
                    MinVersion = MsiVersion.Min,
                    MaxVersion = MsiVersion.Max
                },
                new ProductMsiInfo()
                {
                    UpgradeCode = new Guid(InstallationManager.vDiskComponentx64),
                    MinVersion = MsiVersion.Min,
                    MaxVersion = MsiVersion.Max
                },
                new ProductMsiInfo()
                {
                    UpgradeCode = new Guid(InstallationManager.vDiskComponentx86),
                    MinVersion = MsiVersion.Min,
                    MaxVersion = MsiVersion.Max
                }
            };

            // The logged count is always 4, because the list above is fixed.
            Log.TraceMsg("MetainstallerVdaApplication Incompatible product list populated: {0}", list.Count);

            return list;
        }

        protected override Collection<string> DefaultInstallationComponentGroups
        {
            get
            {
                // Groups are returned as assembly-qualified type names rather than instances, so
                // the caller can resolve them by type.
                var value = new Collection<string>();

                // A workstation VDA OS gets the XDS group and a server VDA OS gets the RDS group.
                // On a machine that is neither, the empty collection is returned.
                if (CoreUtilities.IsVdaOS)
                {
                    value.Add(typeof(XdsComponentGroup).AssemblyQualifiedName);

                    // A PluginComponentGroup is built here only to count its components. The
                    // plugin group is added only when it has at least one, so an empty plugin set
                    // leaves only the base group.
                    var plugins = new PluginComponentGroup(InstallationEnvironment.Manager);
                    if (plugins.Components.Count != 0)
                    {
                        value.Add(typeof(PluginComponentGroup).AssemblyQualifiedName);
                    }
                }
                else if (CoreUtilities.IsVdaServerOS)
                {
                    value.Add(typeof(RdsComponentGroup).AssemblyQualifiedName);

                    var plugins = new PluginComponentGroup(InstallationEnvironment.Manager);
                    if (plugins.Components.Count != 0)
                    {
                        value.Add(typeof(PluginComponentGroup).AssemblyQualifiedName);
                    }
                }

                return value;
            }
        }

        /// <summary>
        /// Sets the language of the executable using the preferences. Uses Global resources
        /// </summary>
        public override void SetLanguage()
        {
            // For some reason resource culture just does not get set. So used this hack.
            Properties.Resources.Culture = CoreResources.Culture;
        }

        /// <summary>
        /// Parses the program arguments, which are saved into the InstallationState AvailableInstallationGroups
        /// object.
        /// </summary>
        /// <param name="args"></param>
        protected override void ParseArguments(string[] args)
        {
            // A new parser is made on every call, so its master-image and RemotePC flags start out
            // false on each parse. Selected groups are written into AvailableInstallationGroups
            // through the collection passed in.
            var parser = new VdaArgumentParser(args, InstallationEnvironment.AvailableInstallationGroups);
            parser.Parse();
        }

        protected override void PreParseArguments(string[] args)
        {
            // This is a separate parser instance from the one in ParseArguments. No per-parser
            // flags carry over between pre-parse and parse.
            var parser = new VdaArgumentParser(args, InstallationEnvironment.AvailableInstallationGroups);
            parser.PreParse();
        }

        /// <summary>
        /// Returns true if the VDA component group or RDS component group will be installed
        /// </summary>
        protected static bool IsVdaInstall
        {
            get
            {
                // Stays false for any mode other than Install, and when no XDS or RDS group is
                // available.
                var vdaInstall = false;

                if (InstallationEnvironment.InstallationMode == InstallMode.Install)
                {
                    // The loop stops at the first XDS or RDS group it finds, whatever the outcome,
                    // so only that one group decides the result.
                    foreach (var group in InstallationEnvironment.AvailableInstallationGroups)
                    {
                        if (group.GetType() == typeof(XdsComponentGroup) ||
                            group.GetType() == typeof(RdsComponentGroup))
                        {
                            // The status is read once and kept, so the checks below test the same
                            // value.
                            var state = group.InstallationStatus();

                            // The result is true only if the group can install here and is either
                            // not installed or an older version. Example: an RDS group with the
                            // current version already installed gives false.
                            if (!(group.CanInstallOnThisMachine() &&
                                  (state == InstallState.NotInstalled || state == InstallState.OldVersionInstalled ||
                                   state == InstallState.NotInstalled)))
                            {
                                break;
                            }

                            vdaInstall = true;
                            break;
                        }
                    }
                }

                return vdaInstall;
            }
        }

        /// <summary>
        /// The only startup check is the VM check, and it can only change a preference. This method
        /// therefore always reports Success.
        /// </summary>
        protected override InstallResult PerformStartupChecks()
        {
            PerformVirtualMachineCheck();

            return InstallResult.Success;
        }

        private static void PerformVirtualMachineCheck()
        {
            // Example: /OPTIMIZE on a physical machine during a fresh VDA install. All three
            // conditions hold, so the flag is cleared and optimisation is not applied.
            if (InstallationEnvironment.UserPrefs.OptimizeVirtualMachine && IsVdaInstall &&
                !InstallationEnvironment.UserPrefs.IsVirtualMachine)
            {
                Log.TraceMsg("VM not detected. Resetting the optimization option to false.");

                InstallationEnvironment.UserPrefs.OptimizeVirtualMachine = false;
            }
        }

        /// <summary>
        /// Checks the cmdline arguments specified that contradicts with the scenarios, like can install vda components (when vda components are specified)
        /// Returns error description on errors else null
        /// 
        ///  In resume scenario, no need to check for the components
        /// 
        /// </summary>
        protected override string CheckSpecifiedComponents
        {
            get
            {
                // A resumed installation skips every component check and reports no error.
                if (InstallationEnvironment.UserPrefs.InstallationResuming)
                {
                    return null;
                }

                // If selected specific components.
                var vdaGroupPresent = false;
                // Only the RDS and XDS groups count as VDA groups here. The loop ends at the first
                // one found.
                foreach (var item in InstallationEnvironment.UserPrefs.PreselectedComponents)
                {
                    if (item is RdsComponentGroup || item is XdsComponentGroup)
                    {
                        vdaGroupPresent = true;
                        break;
                    }
                }

                // An empty preselection means no specific components were asked for, so it counts
                // the same as asking for a VDA group.
                var installAnythingSpecified =
                    (InstallationEnvironment.UserPrefs.PreselectedComponents.Count == 0 || vdaGroupPresent);

                // Modes other than Remove and Install fall through and return null.
                if (InstallationEnvironment.InstallationMode == InstallMode.Remove)
                {
                    if (!InstallationEnvironment.ThisVersionInstalled)
                    {
                        return CoreResources.RemoveUsingARPOldVersion;
                    }

                    // Example: removal with only a non-VDA component preselected. The list is not
                    // empty and holds no VDA group, so this message is returned.
                    if (installAnythingSpecified == false)
                    {
                        return CoreResources.RemoveUsingARPWrongComponents;
                    }
                }
                else if (InstallationEnvironment.InstallationMode == InstallMode.Install)
                {
                    // The VDA component is looked up by its type, server or workstation, matching
                    // the OS check used elsewhere in this class.
                    IInstallableComponent vdaComponent;
                    if (CoreUtilities.IsVdaServerOS)
                    {
                        vdaComponent = InstallationEnvironment.Manager.GetComponent(typeof(IcaTS));
                    }
                    else
                    {
                        vdaComponent = InstallationEnvironment.Manager.GetComponent(typeof(IcaWS));
                    }

                    // Install blocks only when non-VDA components were named and the VDA component
                    // is not already installed. Naming nothing, or having the VDA already present,
                    // passes.
                    if (installAnythingSpecified == false && vdaComponent.AlreadyInstalled == false)
                    {
                        // During an upgrade the message asks for the upgrade first. Otherwise it
                        // reports that VDA components cannot be installed.
                        if (InstallationEnvironment.Upgrading)
                        {
                            return CoreResources.PerformUpgradeFirst;
                        }

                        return CoreResources.CantInstallVdaComponents;
                    }
                }
                return null;
            }
        }

        public override MainWindowViewModel CreateWizardViewModel()
        {
            // One data model is shared by every group view model below and by the window view
            // model.
            var model = new VdaDataModel();

            foreach (var group in InstallationEnvironment.AvailableInstallationGroups)
            {
                // Every available group is wrapped, not just the selected ones. Each wrapper gets
                // the shared model as well.
                model.ComponentGroups.Add(new ComponentGroupViewModel(group, model));
            }

            // Runs after all groups have been added, so the prerequisite list is built from the
            // full set.
            model.UpdatePrerequisiteList();

            // The third argument is passed as null.
            return new VdaMainWindowViewModel(InstallationEnvironment.Container, model, null,
                ShortApplicationNameWithVersion);
        }
    }

    internal class VdaArgumentParser : ArgumentParser
    {
        /// <summary>
        /// Together with _remotePcSpecified, this flag makes any master-image switch and REMOTEPC
        /// mutually exclusive within one parse, whatever order they come in.
        /// </summary>
        private bool _masterImageSpecified;
        private bool _remotePcSpecified;

        public VdaArgumentParser(string[] args, ICollection<IInstallableComponentGroup> availableGroups)
            : base(args, availableGroups)
        {
            // Every switch gets an entry with a flag for the base parser. SITE_GUID and PORTNUMBER
            // are the only ones set to true.
            OptionThrows.Add(VdaCommandArguments.ControllerNames, false);
            OptionThrows.Add(VdaCommandArguments.EnableRemoteAssistance, false);
            OptionThrows.Add(VdaCommandArguments.EnableHdxPorts, false);
            OptionThrows.Add(VdaCommandArguments.EnableUdpPorts, false);
            OptionThrows.Add(VdaCommandArguments.EnableFramehawkUdpPorts, false);
            OptionThrows.Add(VdaCommandArguments.EnableHdxUdpPorts, false);
            OptionThrows.Add(VdaCommandArguments.InstallMcsioDriver, false);
            OptionThrows.Add(VdaCommandArguments.FarmGUID, true);
            OptionThrows.Add(VdaCommandArguments.PortNumber, true);
            OptionThrows.Add(VdaCommandArguments.Reconfigure, false);
            OptionThrows.Add(VdaCommandArguments.NoWinRM, false);
            OptionThrows.Add(VdaCommandArguments.Optimize, false);
            OptionThrows.Add(VdaCommandArguments.NoOptimize, false);
            OptionThrows.Add(VdaCommandArguments.DoNotEnableDesktopExperience, false);
            OptionThrows.Add(VdaCommandArguments.MasterImage, false);
            OptionThrows.Add(VdaCommandArguments.MasterMcsImage, false);
            OptionThrows.Add(VdaCommandArguments.MasterPvsImage, false);
            OptionThrows.Add(VdaCommandArguments.RemotePc, false);
            OptionThrows.Add(VdaCommandArguments.UserOverridenVirtualMachine, false);
            OptionThrows.Add(VdaCommandArguments.UserOverridenPhysicalMachine, false);
            OptionThrows.Add(VdaCommandArguments.ServerVDI, false);
            OptionThrows.Add(VdaCommandArguments.AllowClientHostedAppsUrl, false);
            OptionThrows.Add(VdaCommandArguments.UserOverridenMediaFeature, false);
            OptionThrows.Add(VdaCommandArguments.IncludeAdditional, false);
        }

        /// <summary>
        /// Declared with new rather than override. Calling Parse through a base-typed reference
        /// would run the base version instead, and ParseArguments avoids this by calling it on a
        /// VdaArgumentParser variable.
        /// </summary>
        public new void Parse()
        {
            Parse(ParseVdaArguments);
        }

        public override void PreParse()
        {
            // The base pre-parse runs first. The server-VDI scan below runs whatever it found.
            base.PreParse();

            //Differentiate between XA and XD Server VDI
            if (Args.Any(arg => string.Compare(arg, "/" + VdaCommandArguments.ServerVDI, StringComparison.OrdinalIgnoreCase) == 0))
            {
                // The match is exact apart from case, on "/" plus the switch name. So "/servervdi"
                // sets the flag, while "-SERVERVDI" or "/SERVERVDI:1" does not.
                InstallationEnvironment.UserPrefs.IsServerVdi = true;
            }
        }

        /// <summary>
        /// Callback we pass in to process VDA settings
        /// </summary>
        /// <param name="argSwitch"></param>
        private void ParseVdaArguments(string argSwitch)
        {
            // Each case either sets a UserPrefs field, reads the next argument, or throws. Any
            // exception ends the parse.
            switch (argSwitch)
            {
                case VdaCommandArguments.AllowClientHostedAppsUrl:
                    InstallationEnvironment.UserPrefs.AllowClientHostedAppsUrl = true;
                    break;

                case VdaCommandArguments.ServerVDI:
                    InstallationEnvironment.UserPrefs.IsServerVdi = true;
                    break;

                case VdaCommandArguments.FarmGUID:
                    // SITE_GUID and CONTROLLERS exclude each other. Whichever comes second throws,
                    // because the first has already stored a non-empty value.
                    if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.ControllerNames))
                    {
                        throw new MetaInstallerException();
                    }
                    // The value comes from the next argument. MissingParamTest then checks that
                    // something was actually supplied.
                    InstallationEnvironment.UserPrefs.FarmGuid = CoreUtilities.ParseString(GetNextArgumentAsString(), ParseAction.Trim);

                    MissingParamTest(VdaCommandArguments.FarmGUID, InstallationEnvironment.UserPrefs.FarmGuid);
                    break;

                case VdaCommandArguments.ControllerNames:
                    if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.FarmGuid))
                    {
                        throw new MetaInstallerException();
                    }
                    // Semicolons become spaces, and the Trim then removes single quotes at either
                    // end only. Example: a value that reads 'ddc1 ddc2' with the quotes becomes
                    // ddc1 ddc2, and quotes inside the value stay.
                    InstallationEnvironment.UserPrefs.ControllerNames = CoreUtilities.ParseString(GetNextArgumentAsString(), ParseAction.ReplaceSemiColonWithSpace, " ");
                    //Remove single quotes
                    InstallationEnvironment.UserPrefs.ControllerNames = InstallationEnvironment.UserPrefs.ControllerNames.Trim('\'');

                    MissingParamTest(VdaCommandArguments.ControllerNames, InstallationEnvironment.UserPrefs.ControllerNames);
                    break;

                case VdaCommandArguments.Reconfigure:
                    // /RECONFIGURE switch
                    InstallationEnvironment.InstallationMode = InstallMode.Reconfigure;
                    break;

                case VdaCommandArguments.EnableHdxPorts:
                    InstallationEnvironment.UserPrefs.ChangeFirewall = true;
                    break;

                case VdaCommandArguments.EnableUdpPorts:
                    InstallationEnvironment.UserPrefs.ConfigureUdpPorts = true;
                    break;

                // This switch is still accepted so older command lines parse. It only logs a
                // deprecation message and sets nothing.
                case VdaCommandArguments.EnableFramehawkUdpPorts:
                    {
                        Log.TraceErr(string.Format(CultureInfo.CurrentCulture,
                            CoreResources.DeprecatedCLParameter,
                            "ENABLE_FRAMEHAWK_PORT"));
                    }
                    break;

                case VdaCommandArguments.EnableHdxUdpPorts:
                    InstallationEnvironment.UserPrefs.ConfigureHdxUdpPorts = true;
                    break;

                case VdaCommandArguments.EnableRemoteAssistance:
                    InstallationEnvironment.UserPrefs.ConfigureRemoteAssistance = true;
                    break;

                case VdaCommandArguments.InstallMcsioDriver:
                    InstallationEnvironment.UserPrefs.InstallMcsioWriteCachingDriver = true;
                    break;

                case VdaCommandArguments.Optimize:
                    InstallationEnvironment.UserPrefs.OptimizeVirtualMachine = true;
                    break;

                case VdaCommandArguments.NoOptimize:
                    InstallationEnvironment.UserPrefs.NooptimizeVirtualMachine = true;
                    break;

                case VdaCommandArguments.PortNumber:
                    {
                        // The port string is trimmed, then checked for presence before parsing.
                        // That way an absent value gives the missing-parameter error rather than a
                        // parse error.
                        var port = CoreUtilities.ParseString(GetNextArgumentAsString(), ParseAction.Trim);

                        MissingParamTest(VdaCommandArguments.PortNumber, port);

                        // Int32.Parse throws FormatException for non-digits and OverflowException
                        // for values outside the Int32 range. Either one ends the parse.
                        int portNum = Int32.Parse(port, CultureInfo.InvariantCulture);

                        // IPEndPoint limits the port to 0 through 65535. Example: 80 is stored in
                        // WcfPort, while 70000 raises the InvalidPort error.
                        if (portNum < System.Net.IPEndPoint.MinPort || portNum > System.Net.IPEndPoint.MaxPort)
                        {
                            throw new MetaInstallerException(CoreResources.CmdLineInvalidPort, "InvalidPort");
                        }
                        InstallationEnvironment.UserPrefs.WcfPort = portNum;

                        break;
                    }

                // BASEIMAGE is recognised only so it can fail with an unsupported-component error
                // rather than the generic unknown-argument one.
                case VdaCommandArguments.BaseImage:
                    {
                        throw new MetaInstallerException(CoreResources.PvdUnsupportedComponent, "CmdLineUnsupportedComponent");
                    }

                case VdaCommandArguments.DoNotEnableDesktopExperience:
                    InstallationEnvironment.UserPrefs.DoNotEnableDesktopExperienceRole = true;
                    break;

                case VdaCommandArguments.MasterImage:
                    // Repeating master-image switches is allowed. The last one sets
                    // VdaEnvironmentMode, so /MASTERMCSIMAGE followed by /MASTERPVSIMAGE ends in
                    // PVS mode.
                    if (_remotePcSpecified)
                    {
                        throw new MetaInstallerException();
                    }

                    InstallationEnvironment.UserPrefs.MasterImage = true;

                    InstallationEnvironment.UserPrefs.VdaEnvironmentMode = VdaEnvironment.MasterImageMcs;

                    _masterImageSpecified = true;

                    break;

                case VdaCommandArguments.MasterMcsImage:
                    if (_remotePcSpecified)
                    {
                        throw new MetaInstallerException();
                    }

                    InstallationEnvironment.UserPrefs.MasterImage = true;

                    InstallationEnvironment.UserPrefs.VdaEnvironmentMode = VdaEnvironment.MasterImageMcs;

                    _masterImageSpecified = true;

                    break;

                case VdaCommandArguments.MasterPvsImage:
                    if (_remotePcSpecified)
                    {
                        throw new MetaInstallerException();
                    }

                    InstallationEnvironment.UserPrefs.MasterImage = true;

                    InstallationEnvironment.UserPrefs.VdaEnvironmentMode = VdaEnvironment.MasterImagePvs;

                    _masterImageSpecified = true;

                    break;

                case VdaCommandArguments.RemotePc:
                    // REMOTEPC after any master-image switch throws. Before them, it sets
                    // _remotePcSpecified so that they throw instead.
                    if (_masterImageSpecified)
                    {
                        throw new MetaInstallerException();
                    }
                    // MasterImage is cleared explicitly, so the RemotePC mode never leaves a
                    // master-image setting behind.
                    InstallationEnvironment.UserPrefs.MasterImage = false;

                    InstallationEnvironment.UserPrefs.VdaEnvironmentMode = VdaEnvironment.RemotePC;

                    _remotePcSpecified = true;

                    break;

                case VdaCommandArguments.UserOverridenVirtualMachine:
                    InstallationEnvironment.UserPrefs.UserOverridenVirtualMachine = true;
                    break;

                case VdaCommandArguments.UserOverridenPhysicalMachine:
                    InstallationEnvironment.UserPrefs.UserOverridenPhysicalMachine = true;
                    break;

                case VdaCommandArguments.UserOverridenMediaFeature:
                    {
                        InstallationEnvironment.UserPrefs.UserOverridenMediaFeature = true;
                        break;
                    }
                case VdaCommandArguments.IncludeAdditional:
                    // The following argument is read as a component list and added to the
                    // include-additional list in UserPrefs.
                    GetNextArgumentAsComponents(InstallationEnvironment.UserPrefs.IncludeAdditionalComponentsList);
                    break;

                // This setup configures no WinRM, so the switch is accepted and changes nothing.
                case VdaCommandArguments.NoWinRM:
                    break;

                // Any switch with no case here stops setup with an unrecognised-argument error.
                default:
                    throw new MetaInstallerException(string.Format(CultureInfo.CurrentCulture,
                        CoreResources.CmdLineUnrecognisedArgument, argSwitch),
                        "CmdLineUnknownArgument");
            }
        }

        protected override string GetCommandLineHelp(string prefix, string groups)
        {
            // The prefix and groups arguments are ignored. The help text is a single fixed
            // resource string.
            return Properties.Resources.HelpText;
        }

        /// <summary>
        /// Switch names are stored without their "/" prefix. PreParse adds the prefix itself when
        /// it scans the raw arguments.
        /// </summary>
        private struct VdaCommandArguments
        {
            public const string ControllerNames = "CONTROLLERS";

            public const string EnableRemoteAssistance = "ENABLE_REMOTE_ASSISTANCE";
            public const string EnableHdxPorts = "ENABLE_HDX_PORTS";
            public const string EnableUdpPorts = "ENABLE_REAL_TIME_TRANSPORT";
            public const string EnableFramehawkUdpPorts = "ENABLE_FRAMEHAWK_PORT";
            public const string EnableHdxUdpPorts = "ENABLE_HDX_UDP_PORTS";
            public const string InstallMcsioDriver = "INSTALL_MCSIO_DRIVER";
            public const string FarmGUID = "SITE_GUID";
            public const string PortNumber = "PORTNUMBER";
            public const string Reconfigure = "RECONFIGURE";
            public const string NoWinRM = "NOWINRM";
            public const string Optimize = "OPTIMIZE";
            public const string NoOptimize = "NOOPTIMIZE";
            public const string BaseImage = "BASEIMAGE";
            public const string DoNotEnableDesktopExperience = "NODESKTOPEXPERIENCE";
            public const string MasterImage = "MASTERIMAGE";
            public const string MasterMcsImage = "MASTERMCSIMAGE";
            public const string MasterPvsImage = "MASTERPVSIMAGE";
            public const string RemotePc = "REMOTEPC";
            public const string UserOverridenVirtualMachine = "VIRTUALMACHINE";
            public const string UserOverridenPhysicalMachine = "PHYSICALMACHINE";
            public const string ServerVDI = "SERVERVDI";
            public const string AllowClientHostedAppsUrl = "ALLOW_CLIENTHOSTEDAPPSURL";
            public const string UserOverridenMediaFeature = "NO_MEDIAFOUNDATION_ACK";
            public const string IncludeAdditional = "INCLUDEADDITIONAL";
        }
    }

    /// <summary>
    /// Creates a registry entry containing the info about the verification test for the msi installation
    /// </summary>
    public static class MsiInstallationStatusRegistryEntry
    {
        /// <summary>
        /// Both values are written as registry data for the verification test. The file name is
        /// fixed.
        /// </summary>
        static string exeName = "VerifyVdaMsiInstallStatus.exe";
        /// <summary>
        /// This static initialiser runs on first use of the class, which is after the install has
        /// run, so it reads the final InstallDirectory.
        /// </summary>
        static string exeLocation = Path.Combine(InstallationEnvironment.UserPrefs.InstallDirectory,
            ProductName.Vda.MetaInstallerInstallationDirectory);

        /// <summary>
        /// Adds a registry entry conntaining the info about the verification test for the msi installation
        /// </summary>
        public static void AddRegistryEntry()
        {
            // Any registry failure is caught and logged, so this step can never change the setup's
            // exit code.
            try
            {
                // OpenSubKey returns null when the parent key does not exist. The next line then
                // throws, and the catch below logs it.
                var parentKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Obrotro Virtual Desktop Agent", RegistryKeyPermissionCheck.ReadWriteSubTree);
                // CreateSubKey leaves an existing subkey as it is, so running this step again just
                // rewrites the two values.
                parentKey.CreateSubKey("VerifyVdaMsiInstallationStatus", RegistryKeyPermissionCheck.ReadWriteSubTree);

                // The new subkey is opened again by its full path, with write access, before the
                // values are set.
                var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Obrotro Virtual Desktop Agent\VerifyVdaMsiInstallationStatus", RegistryKeyPermissionCheck.ReadWriteSubTree);
                key.SetValue("TestName", exeName);
                key.SetValue("TestLocation", exeLocation);
            }
            catch (Exception)
            {
                // Only a message is logged. The exception detail is dropped and setup continues.
                Log.TraceMsg("Could not access some parts of the Registry. The location of the VerifyVdaMsiInstallStatus test was not added to the Registry");
            }                    
        }
    }
}
