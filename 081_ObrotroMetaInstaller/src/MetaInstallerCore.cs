namespace Obrotro.MetaInstaller
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Security.Principal;
    using Obrotro.MetaInstaller.Analytics;
    using Obrotro.MetaInstaller.Exceptions;

    /// <summary>
    /// Different operations that can be performed.
    /// </summary>
    public enum InstallMode
    {
        /// <summary>
        /// Install the components
        /// </summary>
        Install,

        /// <summary>
        /// Remove the components
        /// </summary>
        Remove,

        /// <summary>
        /// Reconfigure the components
        /// </summary>
        Reconfigure,

        /// <summary>
        /// Add the components that haven't be added yet
        /// </summary>
        AddComponents,

        /// <summary>
        /// Silently uninstall members of the given installer group
        /// </summary>
        Uninstall,

        /// <summary>
        /// Show the Help.txt file
        /// </summary>
        Help,

        /// <summary>
        /// Modes that the wizard pages (054) test for and that this engine never sets.
        /// </summary>
        Upgrade,
        Server,
        Client,
        Auto,
        Extract,
        Undefined
    }

    /// <summary>
    /// Different reboot levels are important for the some components. i.e. the log database requires the SQL server to be rebooted twice.
    /// </summary>
    public enum RebootLevel
    {
        /// <summary>
        /// Reboot isn't needed.
        /// </summary>
        NoReboot = 0,

        /// <summary>
        /// Reboot is needed once all components are initialized/installed/configured. For instance when the installer adds users to admin groups.
        /// </summary>
        LazyReboot = 1,

        /// <summary>
        /// Reboot is needed after the install step but before the config step.
        /// </summary>
        ImmediateReboot = 2,

        /// <summary>
        /// Reboot is needed after the install step and instead of configure.
        /// This is to bypass configure steps before reboot and resume the configure after reboot.
        /// </summary>
        ImmediateRebootBeforeConfigure = 3
    }

    /// <summary>
    /// The results of opening an attached drive.
    /// </summary>
    public enum MediaType
    {
        /// <summary>
        /// Install media determined to be an official Obrotro product full release.
        /// </summary>
        Full = 0,

        /// <summary>
        /// Install media determined to be a Obrotro Service Pack or Hotfix.
        /// </summary>
        Upgrade = 1,

        /// <summary>
        /// Attached media that could not be identified as Obrotro, Full, or Upgrade release.
        /// </summary>
        Unknown = 2
    }

    /// <summary>
    /// The install states used to determine whether a component or suite is installed or not (or needs to be installed or not).
    /// </summary>
    public enum InstallState
    {
        /// <summary>
        /// Component isn't installed.
        /// </summary>
        NotInstalled = 0,

        /// <summary>
        /// Component is partially installed.
        /// </summary>
        PartiallyInstalled,

        /// <summary>
        /// Component is marked as installed but an older version is found.
        /// </summary>
        OldVersionInstalled,

        /// <summary>
        /// Component is marked as installed and the same version is found.
        /// </summary>
        Installed,

        /// <summary>
        /// A state that the autorun chooser (054) tests for and that this engine never reports.
        /// </summary>
        UpgradedPartialComponentsInstalled
    }

    /// <summary>
    /// Operating system enumeration
    /// </summary>
    public enum OS
    {
        /// <summary>
        /// Unknown operating system.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Windows 2000
        /// </summary>
        Windows2000 = 1,

        /// <summary>
        /// Windows 2000 Server
        /// </summary>
        Windows2000Server = 2,

        /// <summary>
        /// Windows XP
        /// </summary>
        WindowsXP = 3,

        /// <summary>
        /// Windows Server 2003
        /// </summary>
        WindowsServer2003 = 4,

        /// <summary>
        /// Windows Server 2003 R2
        /// </summary>
        WindowsServer2003R2 = 5,

        /// <summary>
        /// Windows Vista
        /// </summary>
        WindowsVista = 6,

        /// <summary>
        /// Windows Server 2008
        /// </summary>
        WindowsServer2008 = 7,

        /// <summary>
        /// Windows Server 2008 R2
        /// </summary>
        WindowsServer2008R2 = 8,

        /// <summary>
        /// Windows 7
        /// </summary>
        Windows7 = 9,

        /// <summary>
        /// Windows 8
        /// </summary>
        Windows8 = 10,

        /// <summary>
        /// Windows Server 2012
        /// </summary>
        WindowsServer2012 = 11,

        /// <summary>
        /// Windows Server 2012 R2
        /// </summary>
        WindowsServer2012R2 = 12,

        /// <summary>
        /// Windows 10
        /// </summary>
        Windows10 = 13,

        /// <summary>
        /// Windows 11
        /// </summary>
        Windows11 = 14,

        /// <summary>
        /// Windows Server 2016
        /// </summary>
        WindowsServer2016 = 15,

        /// <summary>
        /// Windows Server 2019
        /// </summary>
        WindowsServer2019 = 16,

        /// <summary>
        /// Windows Server 2022
        /// </summary>
        WindowsServer2022 = 17
    }

    /// <summary>
    /// The results of of an install/remove/repair session
    /// </summary>
    public enum InstallResult
    {
        /// <summary>
        /// Install/remove/repair succeeded.
        /// </summary>
        Success = 0,

        /// <summary>
        /// Install/remove/repair failed.
        /// </summary>
        Failed,

        /// <summary>
        /// Install/remove/repair succeeded, but 1 or more components failed.
        /// </summary>
        PartialSuccess,

        /// <summary>
        /// Install/remove/repair succeeded, but 1 or more components failed, and a reboot is needed to clean up.
        /// </summary>
        PartialSuccessAndRebootNeeded,

        /// <summary>
        /// All components failed, and a reboot is needed to clean up.
        /// </summary>
        FailureAndRebootNeeded,

        /// <summary>
        /// Install/remove/repair canceled by the user.
        /// </summary>
        UserCanceled,

        /// <summary>
        /// Install/remove/repair failed due to missing command line arguments
        /// </summary>
        MissingCommandLineArgument,

        /// <summary>
        /// Installed has detected a newer version on the system that matches the install media being used
        /// </summary>
        NewerVersionFound,

        /// <summary>
        /// Implicitly numbered, so SuccessRebootNeeded is 8, counting on from Success = 0. Every
        /// member from here to AbortedPendingRebootCheck takes the next integer, so adding a member
        /// anywhere above this line shifts all the values below it. Any caller that stores or
        /// compares these as integers would then read a different result.
        /// </summary>
        SuccessRebootNeeded,

        /// <summary>
        /// FileLockReboot is 9. It is kept apart from SuccessRebootNeeded (8) so callers can tell
        /// which reboot outcome was reached by the enum value alone.
        /// </summary>
        FileLockReboot,

        /// <summary>
        /// Aborted is 10. It is a separate value from UserCanceled (5) and Exit (-1), so code that
        /// checks for cancellation or for bailing out must test for this value on its own.
        /// </summary>
        Aborted,

        /// <summary>
        /// FailedMedia is 11. It sits between Aborted (10) and FailedLicense (12), so renumbering
        /// any earlier member changes it as well.
        /// </summary>
        FailedMedia,

        /// <summary>
        /// FailedLicense is 12. It is a distinct value from Failed (1), so a check written only
        /// against Failed does not catch it.
        /// </summary>
        FailedLicense,

        /// <summary>
        /// FailedPrecheck is 13. Like FailedLicense, it is not equal to Failed (1); code that
        /// treats every failure alike has to list it explicitly.
        /// </summary>
        FailedPrecheck,

        /// <summary>
        /// AbortedPendingRebootCheck is 14, the highest implicit value. Exit is pinned at -1 below
        /// it, so a new member added after this line would become 15 and leave Exit unchanged.
        /// </summary>
        AbortedPendingRebootCheck,

        /// <summary>
        /// The installer failed to run for unknown reasons. Installer should bail out.
        /// </summary>
        Exit = -1
    }

    /// <summary>
    /// Operating system installation types
    /// </summary>
    public enum OSInstallation
    {
        /// <summary>
        /// Undetermined installation, could be either client or server.
        /// </summary>
        Undefined = 0,

        /// <summary>
        /// OS client installation, desktop version.
        /// </summary>
        Client = 1,

        /// <summary>
        /// OS server installation
        /// </summary>
        Server = 2,

        /// <summary>
        /// OS server core installation
        /// </summary>
        ServerCore = 3,

        /// <summary>
        /// OS nano server installation
        /// </summary>
        NanoServer = 4
    }

    /// <summary>
    /// Parse actions
    /// </summary>
    public enum ParseAction
    {
        /// <summary>
        /// Trim whitespace
        /// </summary>
        Trim = 0,

        /// <summary>
        /// Convert to comma delimited
        /// </summary>
        Delimit = 1,

        /// <summary>
        /// Replace each semicolon with the given separator (a space by default)
        /// </summary>
        ReplaceSemiColonWithSpace = 2
    }

    /// <summary>
    /// The supported VM types
    /// </summary>
    public enum VMType
    {
        /// <summary>
        /// VMware VM type
        /// </summary>
        VMWare = 0,

        /// <summary>
        /// XenServer VM type
        /// </summary>
        XenServer = 1,

        /// <summary>
        /// Hyper-V VM type
        /// </summary>
        HyperV = 2,

        /// <summary>
        /// Any hypervisor test
        /// </summary>
        Any = 3
    }

    /// <summary>
    /// Upgrade status
    /// </summary>
    public enum SiteUpgradeStatus
    {
        /// <summary>
        /// Not upgraded
        /// </summary>
        NotUpgraded = 0,

        /// <summary>
        /// Successfully upgraded
        /// </summary>
        Upgraded = 1,

        /// <summary>
        /// Permission denied during upgrade
        /// </summary>
        PermissionDenied = 2,

        /// <summary>
        /// Service not running
        /// </summary>
        ServiceNotRunning = 3,

        /// <summary>
        /// Service instance issue
        /// </summary>
        ServiceInstanceIssue = 4
    }

    /// <summary>
    /// A delegate representing a method used to determine whether an installer has been canceled by the user.
    /// </summary>
    /// <returns>True if the operation has been canceled by the user</returns>
    public delegate bool IsCanceledCallback();

    /// <summary>
    /// The VDA environment in use
    /// </summary>
    public enum VdaEnvironment
    {
        /// <summary>
        /// End user
        /// </summary>
        EndUser = 0,

        /// <summary>
        /// Master image for PVS
        /// </summary>
        MasterImagePvs = 1,

        /// <summary>
        /// Master image for MCS
        /// </summary>
        MasterImageMcs = 2,

        /// <summary>
        /// Remote PC access to a physical machine
        /// </summary>
        RemotePC = 3
    }

    /// <summary>
    /// Type of install checks for CEIP during install/configure components
    /// </summary>
    public enum LicenseServerTelemetryData
    {
        /// <summary>
        /// No telemetry data
        /// </summary>
        None = 0,

        /// <summary>
        /// Anonymous data targeting for CEIP
        /// </summary>
        Anonymous = 1,

        /// <summary>
        /// Unidentified data targeting for CEIP
        /// </summary>
        Unidentified = 2,

        /// <summary>
        /// Diagnostic data only for upload
        /// </summary>
        Diagnostic = 3,

        /// <summary>
        /// Choice for telemetry data not selected
        /// </summary>
        NoSelection = 4
    }

    /// <summary>
    /// The installer's user interface mode.
    /// </summary>
    public enum InstallUIMode
    {
        /// <summary>
        /// Standard Installer UI.
        /// </summary>
        Normal = 0,

        /// <summary>
        /// Disables installer's user interface and reports installation status.
        /// </summary>
        Passive = 1,

        /// <summary>
        /// Disables installer's UI and suppresses error/success reporting messages.
        /// </summary>
        Quiet = 2,
    }

    /// <summary>
    /// Level for individual test
    /// </summary>
    public enum TestResultStatus
    {
        /// <summary>
        /// NotRun is pinned to 0, so a default-initialized TestResultStatus reads as NotRun rather
        /// than any outcome.
        /// </summary>
        NotRun = 0,

        /// <summary>
        /// Failed is 1. The members after it count up implicitly, so inserting a value here
        /// renumbers Warnings, Successful and Pending.
        /// </summary>
        Failed,

        /// <summary>
        /// Warnings is 2, between Failed (1) and Successful (3).
        /// </summary>
        Warnings,

        /// <summary>
        /// Successful is 3. It is not the last member, so code that takes the highest numeric value
        /// as the best outcome would pick Pending (4) instead.
        /// </summary>
        Successful,

        /// <summary>
        /// Pending is 4, the highest value, even though it sits outside the order Failed (1) &lt;
        /// Warnings (2) &lt; Successful (3).
        /// </summary>
        Pending
    }

    /// <summary>
    /// Target type enumeration of the MSI installer package, used to invoke such MSI in WebStudio.
    /// </summary>
    public enum MsiTargetType
    {
        /// <summary>
        /// Default value, MSI installer package is not supported.
        /// </summary>
        MsiNotSupported,

        /// <summary>
        /// 32 bit MSI installer package.
        /// </summary>
        Msi32Bit,

        /// <summary>
        /// 64 bit MSI installer package.
        /// </summary>
        Msi64Bit
    }

    /// <summary>
    /// Interface for installable components.
    /// </summary>
    public interface IInstallableComponent : IDisposable
    {
        /// <summary>
        /// Gets the name of the installable component.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the current progress value from 0 to 100, which can be use by the UI to update its progress bar.
        /// </summary>
        int Progress { get; }

        /// <summary>
        /// Fired when the progress has been updated.
        /// </summary>
        event EventHandler<EventArgs> ProgressChanged;

        /// <summary>
        /// Gets the status to the currently running operation.
        /// </summary>
        string Information { get; }

        /// <summary>
        /// Gets a value indicating whether this component is a prerequisite.
        /// </summary>
        bool IsPrerequisite { get; }

        /// <summary>
        /// Gets a value indicating whether this component is shared with other components. i.e.
        /// the .NET framework is shared by the Director and DesktopStudio .NET components
        /// </summary>
        bool IsShared { get; }

        /// <summary>
        /// Gets a value indicating whether this component is to be downloaded from an external source.
        /// </summary>
        bool IsDownload { get; }

        /// <summary>
        /// Gets a value indicating whether this component is redistributed from another component.
        /// </summary>
        bool IsRedistributed { get; }

        /// <summary>
        /// Gets a value indicating whether this component is installed in the current system.
        /// </summary>
        bool AlreadyInstalled { get; }

        /// <summary>
        /// Gets a value indicating whether a version of this component is already installed in
        /// the current system.
        /// </summary>
        bool AVersionIsInstalled { get; }

        /// <summary>
        /// Gets a value indicating whether this component requires configuration.
        /// </summary>
        bool NeedsConfiguring { get; }

        /// <summary>
        /// Gets the install cost (in weight units, not number of steps!) of this installable component.
        /// </summary>
        double InstallCost { get; }

        /// <summary>
        /// Gets the configure cost (in weight units) of this installable component.
        /// </summary>
        double ConfigureCost { get; }

        /// <summary>
        /// Gets the uninstall cost (in weight units) of this installable component.
        /// </summary>
        double UninstallCost { get; }

        /// <summary>
        /// Gets a value indicating whether this component performs a removal.
        /// </summary>
        bool PerformsRemoval { get; }

        /// <summary>
        /// Gets the components this component directly depends on.
        /// </summary>
        IList<IInstallableComponent> Dependencies { get; }

        /// <summary>
        /// Gets all the components this component depends on.
        /// </summary>
        IList<IInstallableComponent> AllDependencies { get; }

        /// <summary>
        /// Gets the component group types this component requires.
        /// </summary>
        IList<Type> RequiredGroups { get; }

        /// <summary>
        /// Gets a value indicating whether the media to be used for the component is an upgrade patch
        /// </summary>
        bool UpgradeIsAvailable { get; }

        /// <summary>
        /// Returns the installation status of an installable component.
        /// </summary>
        /// <param name="takeDependenciesIntoAccount">If true, the status is the lowest status of the component itself (i.e. installed or not) and all its dependencies.</param>
        /// <returns>the installation status</returns>
        InstallState InstallationStatus(bool takeDependenciesIntoAccount);

        /// <summary>
        /// Executes actions needed to prepare a component for the upgrade to the next version.
        /// </summary>
        void PrepareUpgrade();

        /// <summary>
        /// Determines whether a component can be installed on this machine.
        /// </summary>
        /// <returns>True if the component can be installed on this computer</returns>
        bool CanInstallOnThisMachine();

        /// <summary>
        /// Determines whether this component knows how to perform a reconfigure operation. Do this before you decide to call the Reconfigure method.
        /// It prevents an exception from being thrown.
        /// </summary>
        /// <returns>True if the component has a Reconfigure method</returns>
        bool IsReconfigurable();

        /// <summary>
        /// Initializes the component, which is the first thing an installable component must do after it is constructed.
        /// </summary>
        void Initialize(InstallationManager manager);

        /// <summary>
        /// Installs the component.
        /// </summary>
        void Install(InstallationContext context);

        /// <summary>
        /// Reconfigures the component. i.e. would be called when adding a new farm during a PVS installation, or if the site key changes after being installed.
        /// </summary>
        void Reconfigure(InstallationContext context);

        /// <summary>
        /// Configures the component.
        /// </summary>
        void Configure(InstallationContext context);

        /// <summary>
        /// Removes/uninstalls this component, including undoing any configuration it may have done.
        /// </summary>
        void Remove(InstallationContext context);

        /// <summary>
        /// Cleans up anything that was created as a side effect of using this component for installation.
        /// </summary>
        void Clean(InstallationContext context);

        /// <summary>
        /// Changes the default path of this given business logic component
        /// </summary>
        void ChangeDefaultPath(string alternatePath);

        /// <summary>
        /// When asked to remove a service/process, some components will pass in their module path_name for tracing purposes.
        /// This method exists to condition calling Remove for Cleanup and UnRegister modules (i.e. UnRegisterDesktopControllerService)
        /// </summary>
        /// <returns>The module names as strings</returns>
        IList<string> GetModulesToVerifyComponentNotInUse();

        /// <summary>
        /// Gets a description for why a specific error code might be returned
        /// </summary>
        /// <param name="errorCode">integer exit code from msiexec</param>
        /// <returns>The description as a trimmed, localized string</returns>
        string FailureReason(int errorCode);
    }

    /// <summary>
    /// Interface for installable component groups.
    /// </summary>
    public interface IInstallableComponentGroup
    {
        #region Static properties

        /// <summary>
        /// Gets the name of the component group.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the start letter of the component group. Used in the start menu.
        /// </summary>
        string Hotkey { get; }

        /// <summary>
        /// Gets the description of the group component.
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Gets additional information about this component group.
        /// </summary>
        string Information { get; }

        /// <summary>
        /// Gets the name the component group will be recognized as from the command line.
        /// Not all component groups are allowed to be installed from the command line.
        /// </summary>
        string CommandLineName { get; }

        /// <summary>
        /// Gets the amount of physical memory the component requries to run.
        /// </summary>
        int TotalPhysicalMemoryRequired { get; }

        /// <summary>
        /// Gets the the list of ports that will need to be opened for this component to work thru the firewall.
        /// </summary>
        IList<string> UdpPorts { get; }

        /// <summary>
        /// Gets the the list of ports that will need to be opened for this component to work thru the firewall.
        /// </summary>
        IList<string> TcpPorts { get; }

        #endregion Static properties


        #region Hard-wired properties

        /// <summary>
        /// Gets a value indicating whether on uninstall, this component should be ignored.
        /// </summary>
        bool IgnoreOnUninstall { get; }

        /// <summary>
        /// Gets a value indicating whether this component should be installed unconditionally during upgrades.
        /// </summary>
        bool DoNotForceUpgrade { get; }

        #endregion Hard-wired properties


        #region Modifyable properties

        /// <summary>
        /// Gets the list of components this group has.
        /// </summary>
        IList<IInstallableComponent> Components { get; }

        /// <summary>
        /// Gets the list of non critical components this group has. Non critical components are tracked in the
        /// installer msi, but do not fail the installation if they are not installed
        /// </summary>
        IList<IInstallableComponent> NonCriticalComponents { get; }

        #endregion Modifyable properties


        /// <summary>
        /// Executes actions needed to prepare a component group for the install session.
        /// This should be overridden by group components that need a custom install preparation step.
        /// </summary>
        void PrepareInstall();

        /// <summary>
        /// Gets the custom description text always appended to the default upgrade warning message box.
        /// </summary>
        string CustomUpgradeDescriptionText { get; }

        /// <summary>
        /// Tells the component groups if it can be installed on the machine it is being run from.
        /// It makes sure the individual installable components can be installed.
        /// </summary>
        /// <returns>True if the component group can be installed on this computer</returns>
        bool CanInstallOnThisMachine();

        /// <summary>
        /// Gives the group a chance to remove components that turn out not to be installable on this machine.
        /// Giving it this chance is desirable (as opposed to just having its CanInstallOnThisMachine() check)
        /// because the components remaining after this step can be used to calculate progress bar log scaling correctly.
        /// </summary>
        /// <returns>0 on success and an error code otherwise</returns>
        int ExcludeIncompatibleComponents();

        /// <summary>
        /// Determines whether this group knows how to perform a reconfigure operation. Do this before you decide to call the Reconfigure method.
        /// It prevents an exception from being thrown.
        /// </summary>
        /// <returns>True if the component has a Reconfigure method</returns>
        bool IsReconfigurable();

        /// <summary>
        /// Returns the installation status of a group component.
        /// </summary>
        /// <returns>the installation status</returns>
        InstallState InstallationStatus();

        /// <summary>
        /// Gets the installations status of a group component.
        /// </summary>
        /// <param name="checkForDependencies">True to check dependent components before returning a status</param>
        /// <returns>the installation status</returns>
        InstallState InstallationStatus(bool checkForDependencies);

        /// <summary>
        /// Executes actions needed to prepare a component group for the install session.
        /// This should be overridden by group components that need a custom install preparation step.
        /// </summary>
        void PerformPreOperationInitialization();

        /// <summary>
        /// Executes actions needed to prepare a component group for the upgrade session.
        /// This should be overridden by group components that need a custom upgrade preparation step.
        /// </summary>
        /// <param name="environmentPageCall">To clearly understand all the environment page runs on</param>
        void PerformPreOperationInitialization(bool environmentPageCall);

        /// <summary>
        /// Determines the current removal status for a component group.
        /// </summary>
        /// <param name="excludedList">Any components in this list will be excluded from consideration when calculating the removal status.
        /// It can be null.</param>
        /// <returns>An InstallState enumeration value</returns>
        InstallState RemovalStatus(List<IInstallableComponent> excludedList);

        /// <summary>
        /// Run environment tests before install actions
        /// </summary>
        /// <returns>List of strings with failures</returns>
        IList<string> CheckForEnvironmentIssues();
    }

    /// <summary>
    /// Interface for installation logging.
    /// </summary>
    public interface ILogSink
    {
        /// <summary>
        /// Logs the debug message.
        /// </summary>
        /// <param name="message">The message text</param>
        /// <param name="source">Message source</param>
        void DebugMsg(string message, LogSourceModule source);

        /// <summary>
        /// Logs the trace entry exit.
        /// </summary>
        /// <param name="message">The message text</param>
        /// <param name="source">Message source</param>
        void TraceEntryExit(string message, LogSourceModule source);

        /// <summary>
        /// Logs the trace message.
        /// </summary>
        /// <param name="message">The messae text</param>
        /// <param name="source">Message source</param>
        void TraceMsg(string message, LogSourceModule source);

        /// <summary>
        /// Logs the trace error.
        /// </summary>
        /// <param name="message">The message text</param>
        /// <param name="source">Message source</param>
        void TraceErr(string message, LogSourceModule source);

        /// <summary>
        /// Logs the trace exception.
        /// </summary>
        /// <param name="ex">The exception to log</param>
        /// <param name="source">Message source</param>
        void TraceException(Exception ex, LogSourceModule source);
    }

    /// <summary>
    /// Provides an interface for a user interface.
    /// </summary>
    public interface IInstallationUI
    {
        /// <summary>
        /// Gets or sets estimated total time.
        /// </summary>
        double EstimatedTotalTime { get; set; }

        /// <summary>
        /// Gets or sets estimated elapsed time.
        /// </summary>
        double EstimatedElapsedTime { get; set; }

        /// <summary>
        /// Gets or sets current component group.
        /// </summary>
        IInstallableComponentGroup CurrentComponentGroup { get; set; }

        /// <summary>
        /// Gets or sets current component.
        /// </summary>
        IInstallableComponent CurrentComponent { get; set; }

        /// <summary>
        /// Gets or sets current component group action.
        /// </summary>
        GroupAction CurrentComponentGroupAction { get; set; }

        /// <summary>
        /// Gets or sets exception if one occured.
        /// </summary>
        Exception Error { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the installation has been canceled.
        /// </summary>
        bool Canceled { get; set; }

        /// <summary>
        /// Actions started notification.
        /// </summary>
        void ActionStarted();

        /// <summary>
        /// Notification for when a step action is finished.
        /// </summary>
        void ActionFinished();

        /// <summary>
        /// Notification for all component group actions are finished.
        /// </summary>
        void AllGroupActionsFinished();

        /// <summary>
        /// Notification for when an action fails.
        /// </summary>
        void ActionFailed();

        /// <summary>
        /// Notification for all step actions are finished.
        /// </summary>
        void AllActionsFinished();

        /// <summary>
        /// Notification for when we record a duration.
        /// </summary>
        void RecordComponentStepsDone(double seconds);
    }
}
