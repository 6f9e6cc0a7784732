/*
 * Builds and maintains the component group that reports "VDA" as its command-line name. The
 * constructor only passes resource strings to the base class. InitializeComponents fills
 * Components with thirteen components fetched from the InstallationManager by type, plus one more
 * on systems older than Windows 8. PerformPreOperationInitialization later strips five optional
 * components and adds them back according to resume state, UI mode, quiet upgrade, environment
 * mode and the user's include list, recording each choice in UserPrefs flags.
 * CanInstallOnThisMachine rejects a JanusTP1 base version before deferring to the base check, and
 * PrepareInstall waits after the base prepare step during upgrades.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Obrotro.MetaInstaller.Components;
using Obrotro.MetaInstaller.Vda.Components;

namespace Obrotro.MetaInstaller.Vda.ComponentGroups
{
    public sealed class RdsComponentGroup : InstallableComponentGroup
    {
        // Constants for the port numbers and services used for the base and upgrade code
        public const string DefaultBrokerAgentPortNumber = "80";
        private const string DefaultIcaPortNumber = "1494";
        private const string DefaultCgpPortNumber = "2598";
        private const string DefaultHTTP5PortNumber = "8008";

        /// <summary>
        /// Four TCP ports in a fixed order: broker agent, ICA, CGP, then HTTP5. The field is
        /// readonly, but the list itself can still be modified.
        /// </summary>
        private readonly List<String> _tcpPorts = new List<String> { DefaultBrokerAgentPortNumber,
                                                                        DefaultIcaPortNumber,
                                                                        DefaultCgpPortNumber,
                                                                        DefaultHTTP5PortNumber };
        /// <summary>
        /// These are internal rather than private so other types in the assembly can reference
        /// them. The values match the TCP ICA and CGP ports.
        /// </summary>
        internal const string DefaultUdpIcaPortNumber = "1494";
        internal const string DefaultUdpCgpPortNumber = "2598";
        private readonly List<String> _udpPorts = new List<String> { DefaultUdpIcaPortNumber, DefaultUdpCgpPortNumber };
        
        /// <summary>
        /// The same resource string is passed for both of the first two base parameters, followed
        /// by the description resource and the manager.
        /// </summary>
        public RdsComponentGroup(InstallationManager manager)
            : base(Properties.Resources.ComponentGroupRds, Properties.Resources.ComponentGroupRds, Properties.Resources.ComponentGroupRdsDescription, manager)
        {
        }

        /// <summary>
        /// Returns the field's list instance itself on every call, so a caller that edits the
        /// result changes this group's TCP ports.
        /// </summary>
        public override IList<String> TcpPorts
        { 
            get { return _tcpPorts; }
        }

        /// <summary>
        /// Same as TcpPorts: the live two-entry UDP list is handed out, not a copy.
        /// </summary>
        public override IList<String> UdpPorts
        {
            get { return _udpPorts; }
        }

        public override String CommandLineName
        {
            get { return "VDA"; }
        }

        /// <summary>
        /// These thirteen are always present. APPv, UPM, the UPM plugin, MPS and supportability
        /// tools are deliberately left out here; PerformPreOperationInitialization decides whether
        /// to add them.
        /// </summary>
        protected override void InitializeComponents()
        {
            Components.Add(Manager.GetComponent(typeof(CDFComponent)));
            Components.Add(Manager.GetComponent(typeof(TelemetryServiceComponent)));
            Components.Add(Manager.GetComponent(typeof(IcaTS)));
            Components.Add(Manager.GetComponent(typeof(ObrotroBrowserContentRedirectionComponent)));
            Components.Add(Manager.GetComponent(typeof(CseComponent)));
            Components.Add(Manager.GetComponent(typeof(BrokerAgentComponent)));
            Components.Add(Manager.GetComponent(typeof(MachineManagementProviderComponent)));
            Components.Add(Manager.GetComponent(typeof(DirectorVdaComponent)));
            Components.Add(Manager.GetComponent(typeof(AppDiskPluginVdaComponent)));
            Components.Add(Manager.GetComponent(typeof(VdaMonitorPluginComponent)));
            Components.Add(Manager.GetComponent(typeof(VdaWMIProxyPluginComponent)));
            Components.Add(Manager.GetComponent(typeof(AuthenticationIdentityAssertionPluginVdaComponent)));
            Components.Add(Manager.GetComponent(typeof(UpsClient)));

            // This compares against OS.Windows8, so Windows 7 gets the extra component while
            // Windows 8 and later do not.
            if (InstallationEnvironment.OSVersion < OS.Windows8)
            {
                Components.Add(Manager.GetComponent(typeof(ObrotroEnhancedDesktopExperienceComponent)));
            }
        }

        public override void PrepareInstall()
        {
            // The base calls the Prepare for all the installables being installed.
            base.PrepareInstall();

            // After the Prepare phase, all the services and processes have been stopped but it might take a while
            // for the RPC system to handle a socket time-out and relinquish the DLL locks. So we sleep for a few seconds
            // to give this necessary time to occur
            if (InstallationEnvironment.Upgrading)
            {
                // 10000 ms is ten seconds, and it blocks the calling thread. A fresh install skips
                // the delay. The sleep must come after base.PrepareInstall, because the wait only
                // helps once services are already stopped.
                Thread.Sleep(10000);
            }
        }

        #region Helper Functions

        /// <summary>
        /// Returning false early means the base checks never run for a JanusTP1 base, and only this
        /// error is logged.
        /// </summary>
        public override Boolean CanInstallOnThisMachine()
        {
            // A tech preview cannot be upgraded, detecting it here.
            if (InstallationEnvironment.BaseProductVersion == ProductVersion.JanusTP1)
            {
                Log.TraceErr("A install of a Tech Preview has been detected. You cannnot upgrade from a Tech Preview.");
                return false;
            }
            return base.CanInstallOnThisMachine();
        }

        /// <summary>
        /// Passes false, so only resume, quiet mode, remove mode or an installed delivery component
        /// can trigger the optional-component logic.
        /// </summary>
        public override void PerformPreOperationInitialization()
        {
            PerformPreOperationInitialization(false);
        }
        /// <summary>
        /// If none of the five trigger conditions hold, Components is left exactly as
        /// InitializeComponents built it. When the block runs, the branches are checked in order:
        /// resuming, then Normal UI, then quiet upgrade, then the environment-mode fallback. A
        /// resuming quiet upgrade therefore follows the resume path.
        /// </summary>
        public override void PerformPreOperationInitialization(Boolean environmentPageCall)
        {
            // If upgrading, and UIMode == Quiet, we do not include the Supportability Pack or
            // MPS or UPM or APPV  unless they've been already installed.
            var quietUpgrade = InstallationEnvironment.Upgrading && InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet;

            // A non-server installation uses IcaWS and a server installation uses IcaTS. If any
            // version of the chosen component is already installed, the block below runs even in
            // Normal UI outside the environment page.
            InstallableComponent deliveryComponent;
            if (!IcaWS.ServerVdaInstallation)
            {
                deliveryComponent = InstallationEnvironment.Manager.GetComponent<IcaWS>();
            }
            else
            {
                deliveryComponent = InstallationEnvironment.Manager.GetComponent<IcaTS>();
            }

            // During base installation clean up the unwanted optional components.
            if (environmentPageCall || InstallationEnvironment.UserPrefs.InstallationResuming || InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet
                || InstallationEnvironment.InstallationMode == InstallMode.Remove || deliveryComponent.AVersionIsInstalled)
            {
                // All five optional components are removed first, so the branches below decide
                // from scratch which of them end up in the group.
                this.Components.Remove(Manager.GetComponent(typeof(APPvComponent)));
                this.Components.Remove(Manager.GetComponent(typeof(UpmComponent)));
                this.Components.Remove(Manager.GetComponent(typeof(UpmVdaPluginComponent)));
                this.Components.Remove(Manager.GetComponent(typeof(MpsComponent)));
                this.Components.Remove(Manager.GetComponent(typeof(SupportabilityToolsComponent)));

                // A resumed install restores exactly the components whose UserPrefs flags were
                // saved earlier. The flags are read here but not changed.
                if (InstallationEnvironment.UserPrefs.InstallationResuming)
                {
                    if (InstallationEnvironment.UserPrefs.OptionalComponentAPPvComponent)
                    {
                        Components.Add(Manager.GetComponent(typeof(APPvComponent)));
                    }

                    if (InstallationEnvironment.UserPrefs.OptionalComponentUpmComponent)
                    {
                        Components.Add(Manager.GetComponent(typeof(UpmComponent)));
                    }

                    if (InstallationEnvironment.UserPrefs.OptionalComponentUpmVdaPluginComponent)
                    {
                        Components.Add(Manager.GetComponent(typeof(UpmVdaPluginComponent)));
                    }

                    if (InstallationEnvironment.UserPrefs.OptionalComponentMpsComponent)
                    {
                        Components.Add(Manager.GetComponent(typeof(MpsComponent)));
                    }

                    if (InstallationEnvironment.UserPrefs.OptionalComponentSupportabilityTools)
                    {
                        Components.Add(Manager.GetComponent(typeof(SupportabilityToolsComponent)));
                    }
                }
                else if (InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Normal)
                {
                    // In Normal UI mode all five are offered and no UserPrefs flag is touched
                    // here.
                    Components.Add(Manager.GetComponent(typeof(APPvComponent)));
                    Components.Add(Manager.GetComponent(typeof(UpmComponent)));
                    Components.Add(Manager.GetComponent(typeof(UpmVdaPluginComponent)));
                    Components.Add(Manager.GetComponent(typeof(MpsComponent)));
                    Components.Add(Manager.GetComponent(typeof(SupportabilityToolsComponent)));
                }
                else if (quietUpgrade)
                {
                    // APPvComponent
                    if (InstallationEnvironment.Manager.GetComponent(typeof(APPvComponent)).AVersionIsInstalled)
                    {
                        Components.Add(Manager.GetComponent(typeof(APPvComponent)));
                        InstallationEnvironment.UserPrefs.OptionalComponentAPPvComponent = true;
                    }

                    // UpmComponent
                    if (InstallationEnvironment.Manager.GetComponent(typeof(UpmComponent)).AVersionIsInstalled)
                    {
                        Components.Add(Manager.GetComponent(typeof(UpmComponent)));
                        InstallationEnvironment.UserPrefs.OptionalComponentUpmComponent = true;
                    }

                    // UpmVdaPluginComponent
                    if (InstallationEnvironment.Manager.GetComponent(typeof(UpmVdaPluginComponent)).AVersionIsInstalled)
                    {
                        Components.Add(Manager.GetComponent(typeof(UpmVdaPluginComponent)));
                        InstallationEnvironment.UserPrefs.OptionalComponentUpmVdaPluginComponent = true;
                    }

                    // MpsComponent
                    if (InstallationEnvironment.Manager.GetComponent(typeof(MpsComponent)).AVersionIsInstalled)
                    {
                        Components.Add(Manager.GetComponent(typeof(MpsComponent)));
                        InstallationEnvironment.UserPrefs.OptionalComponentMpsComponent = true;
                    }

                    // VDiskComponent
                    if (InstallationEnvironment.Manager.GetComponent(typeof(VDiskComponent)).AVersionIsInstalled)
                    {
                        // The PvD component is never added. It is only logged, even when a version
                        // of it is installed.
                        Log.TraceErr("The PvD component install or upgrade is not supported.");
                    }

                    // Supportability Tools
                    if (InstallationEnvironment.Manager.GetComponent(typeof(SupportabilityToolsComponent)).AVersionIsInstalled)
                    {
                        Components.Add(Manager.GetComponent(typeof(SupportabilityToolsComponent)));
                        InstallationEnvironment.UserPrefs.OptionalComponentSupportabilityTools = true;
                    }
                }
                else
                {
                    // Reached when not resuming, not in Normal UI and not a quiet upgrade, for
                    // example a quiet fresh install. MCS gets UPM, the UPM plugin, MPS and
                    // supportability tools by default. PVS gets the same set without MPS. EndUser
                    // gets none by default. Every one of these three modes then applies the
                    // include list, and any other mode adds nothing.
                    if (InstallationEnvironment.UserPrefs.VdaEnvironmentMode == VdaEnvironment.MasterImageMcs)
                    {
                        Components.Add(Manager.GetComponent(typeof(UpmComponent)));
                        InstallationEnvironment.UserPrefs.OptionalComponentUpmComponent = true;
                        Components.Add(Manager.GetComponent(typeof(UpmVdaPluginComponent)));
                        InstallationEnvironment.UserPrefs.OptionalComponentUpmVdaPluginComponent = true;
                        Components.Add(Manager.GetComponent(typeof(MpsComponent)));
                        InstallationEnvironment.UserPrefs.OptionalComponentMpsComponent = true;
                        Components.Add(Manager.GetComponent(typeof(SupportabilityToolsComponent)));
                        InstallationEnvironment.UserPrefs.OptionalComponentSupportabilityTools = true;
                        AddIncludeAdditionalComponents();
                    }
                    else if (InstallationEnvironment.UserPrefs.VdaEnvironmentMode == VdaEnvironment.MasterImagePvs)
                    {
                        Components.Add(Manager.GetComponent(typeof(UpmComponent)));
                        InstallationEnvironment.UserPrefs.OptionalComponentUpmComponent = true;
                        Components.Add(Manager.GetComponent(typeof(UpmVdaPluginComponent)));
                        InstallationEnvironment.UserPrefs.OptionalComponentUpmVdaPluginComponent = true;
                        Components.Add(Manager.GetComponent(typeof(SupportabilityToolsComponent)));
                        InstallationEnvironment.UserPrefs.OptionalComponentSupportabilityTools = true;
                        AddIncludeAdditionalComponents();
                    }
                    else if (InstallationEnvironment.UserPrefs.VdaEnvironmentMode == VdaEnvironment.EndUser)
                    {
                        AddIncludeAdditionalComponents();
                    }
                }
            }
        }

        /// <summary>
        /// Adds the optional components whose Name appears in
        /// UserPrefs.IncludeAdditionalComponentsList, comparing case-insensitively. An entry
        /// differing only in letter case from a component's Name still matches. Each match also
        /// sets the matching UserPrefs flag. The list is checked here without testing whether a
        /// component was already added by the caller.
        /// </summary>
        private void AddIncludeAdditionalComponents()
        {
            if (InstallationEnvironment.UserPrefs.IncludeAdditionalComponentsList.Contains(InstallationEnvironment.Manager.GetComponent(typeof(APPvComponent)).Name, StringComparer.OrdinalIgnoreCase))
            {
                Components.Add(Manager.GetComponent(typeof(APPvComponent)));
                InstallationEnvironment.UserPrefs.OptionalComponentAPPvComponent = true;
            }

            if (InstallationEnvironment.UserPrefs.IncludeAdditionalComponentsList.Contains(InstallationEnvironment.Manager.GetComponent(typeof(UpmComponent)).Name, StringComparer.OrdinalIgnoreCase))
            {
                Components.Add(Manager.GetComponent(typeof(UpmComponent)));
                InstallationEnvironment.UserPrefs.OptionalComponentUpmComponent = true;
            }

            if (InstallationEnvironment.UserPrefs.IncludeAdditionalComponentsList.Contains(InstallationEnvironment.Manager.GetComponent(typeof(UpmVdaPluginComponent)).Name, StringComparer.OrdinalIgnoreCase))
            {
                Components.Add(Manager.GetComponent(typeof(UpmVdaPluginComponent)));
                InstallationEnvironment.UserPrefs.OptionalComponentUpmVdaPluginComponent = true;
            }

            if (InstallationEnvironment.UserPrefs.IncludeAdditionalComponentsList.Contains(InstallationEnvironment.Manager.GetComponent(typeof(MpsComponent)).Name, StringComparer.OrdinalIgnoreCase))
            {
                Components.Add(Manager.GetComponent(typeof(MpsComponent)));
                InstallationEnvironment.UserPrefs.OptionalComponentMpsComponent = true;
            }

            // In EndUser mode, supportability tools and the PvD check are skipped even if they are
            // named in the include list.
            if (InstallationEnvironment.UserPrefs.VdaEnvironmentMode != VdaEnvironment.EndUser)
            {
                if (InstallationEnvironment.UserPrefs.IncludeAdditionalComponentsList.Contains(InstallationEnvironment.Manager.GetComponent(typeof(VDiskComponent)).Name, StringComparer.OrdinalIgnoreCase))
                {
                    // As in the quiet-upgrade path, a listed PvD component is only logged and
                    // never added.
                    Log.TraceErr("The PvD component install or upgrade is not supported.");
                }

                if (InstallationEnvironment.UserPrefs.IncludeAdditionalComponentsList.Contains(InstallationEnvironment.Manager.GetComponent(typeof(SupportabilityToolsComponent)).Name, StringComparer.OrdinalIgnoreCase))
                {
                    Components.Add(Manager.GetComponent(typeof(SupportabilityToolsComponent)));
                    InstallationEnvironment.UserPrefs.OptionalComponentSupportabilityTools = true;
                }
            }
        }
        #endregion
    }
}
