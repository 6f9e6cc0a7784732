/*
 * Defines the component group chosen as VDA on the command line, with fixed TCP and UDP port lists
 * and fourteen fixed core components. PerformPreOperationInitialization then edits the Components
 * list that InitializeComponents fills. It strips six optional components and adds them back from
 * one of four sources: saved preferences when resuming, a default set in normal UI mode, the
 * environment mode plus the include list in other UI modes, or what is already installed in silent
 * upgrades. Most additions also set the matching OptionalComponent flag in UserPrefs, and a
 * resumed run reads those flags back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;
using Obrotro.MetaInstaller.Prerequisites;
using Microsoft.Win32;
using Obrotro.MetaInstaller.Vda.Components;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Components;

namespace Obrotro.MetaInstaller.Vda.ComponentGroups
{
    public sealed class XdsComponentGroup : InstallableComponentGroup
    {
        /// <summary>
        /// How we name this component group from the command line
        /// </summary>
        public override string CommandLineName { get { return "VDA"; } }

        /// <summary>
        /// Port numbers are kept as strings. The UDP ICA and CGP defaults reuse the TCP numbers
        /// 1494 and 2598.
        /// </summary>
        public const string DefaultBrokerAgentPortNumber = "80";
        internal const string DefaultIcaPortNumber = "1494";
        internal const string DefaultCgpPortNumber = "2598";
        internal const string DefaultHTTP5PortNumber = "8008";
        internal const string DefaultUdpIcaPortNumber = "1494";
        internal const string DefaultUdpCgpPortNumber = "2598";

        private readonly List<string> _tcpPorts = new List<string>
        {
            DefaultBrokerAgentPortNumber,
            DefaultIcaPortNumber,
            DefaultCgpPortNumber,
            DefaultHTTP5PortNumber
        };

        private readonly List<string> _udpPorts = new List<string>
        {
            DefaultUdpIcaPortNumber,
            DefaultUdpCgpPortNumber
        };

        /// <summary>
        /// Returns the list object itself rather than a copy, so a caller that edits it changes
        /// this group's ports; readonly only fixes the reference.
        /// </summary>
        public override IList<string> TcpPorts { get { return _tcpPorts; } }

        public override IList<string> UdpPorts { get { return _udpPorts; } }

        public XdsComponentGroup(InstallationManager manager)
            : base(Properties.Resources.ComponentGroupXds, Properties.Resources.ComponentGroupXds,
            Properties.Resources.ComponentGroupXdsDescription, manager)
        {
        }

        /// <summary>
        /// Adds the fourteen core components, each fetched from the manager by type. The six
        /// optional components handled in PerformPreOperationInitialization are not among them.
        /// </summary>
        protected override void InitializeComponents()
        {
            Components.Add(Manager.GetComponent(typeof(CDFComponent)));
            Components.Add(Manager.GetComponent(typeof(TelemetryServiceComponent)));
            Components.Add(Manager.GetComponent(typeof(IcaWS)));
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
            Components.Add(Manager.GetComponent(typeof(DisconnectButtonComponent)));
        }

        /// <summary>
        /// Runs the base preparation first. On upgrades it then blocks the calling thread for 10
        /// seconds (10000 ms); fresh installs return straight after the base call.
        /// </summary>
        public override void PrepareInstall() {
            base.PrepareInstall();
            if (InstallationEnvironment.Upgrading) { // just a sleep to give services time to start and stop
                Thread.Sleep(10000);
            }
        }

        /// <summary>
        /// Refuses a machine whose base product version is JanusTP1 and logs why, without running
        /// the base checks. Every other version falls through to the base result.
        /// </summary>
        public override bool CanInstallOnThisMachine()
        {
            if (InstallationEnvironment.BaseProductVersion == ProductVersion.JanusTP1)
            {
                Log.TraceErr("A install of a Tech Preview has been detected. You cannnot upgrade from a Tech Preview.");
                return false;
            }
            return base.CanInstallOnThisMachine();
        }

        /// <summary>
        /// The parameterless form treats the call as not coming from the environment page.
        /// </summary>
        public override void PerformPreOperationInitialization()
        {
            PerformPreOperationInitialization(false);
        }

        /// <summary>
        /// Performs any necesssary pre-operation checks 
        /// </summary>
        public override void PerformPreOperationInitialization(bool environmentPageCall)
        {
            // Silent upgrades are singled out because their optional components are rebuilt from
            // what is installed, not from the environment mode.
            bool upgradingInSilentMode = InstallationEnvironment.Upgrading && InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet;
            // Picks the ICA component that matches the install type: IcaTS when IcaWS reports a
            // server VDA installation, IcaWS otherwise. Its AVersionIsInstalled is one of the
            // triggers below.
            InstallableComponent icaComponent = IcaWS.ServerVdaInstallation ?
                (InstallableComponent)InstallationEnvironment.Manager.GetComponent<IcaTS>() :
                (InstallableComponent)InstallationEnvironment.Manager.GetComponent<IcaWS>();
            // The optional set is rebuilt only when one of these holds: the call comes from the
            // environment page, the install is resuming, the UI is quiet, the mode is Remove, or
            // an ICA component is already installed. In any other case Components keeps what it
            // held before the call.
            if (environmentPageCall || InstallationEnvironment.UserPrefs.InstallationResuming ||
                InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet ||
                InstallationEnvironment.InstallationMode == InstallMode.Remove || icaComponent.AVersionIsInstalled)
            {
                // Removing all six first means each qualifying call rebuilds the optional part
                // from nothing, so choices from an earlier call, such as one from the environment
                // page, are not carried over.
                Components.Remove(Manager.GetComponent(typeof(APPvComponent)));
                Components.Remove(Manager.GetComponent(typeof(UpmComponent)));
                Components.Remove(Manager.GetComponent(typeof(UpmVdaPluginComponent)));
                Components.Remove(Manager.GetComponent(typeof(MpsComponent)));
                Components.Remove(Manager.GetComponent(typeof(UplComponent)));
                Components.Remove(Manager.GetComponent(typeof(SupportabilityToolsComponent)));

                // A resumed install restores exactly the components whose OptionalComponent flags
                // are true. It does not consult the machine or the environment mode.
                if (InstallationEnvironment.UserPrefs.InstallationResuming)
                {
                    if (InstallationEnvironment.UserPrefs.OptionalComponentAPPvComponent) { Components.Add(Manager.GetComponent(typeof(APPvComponent))); }
                    if (InstallationEnvironment.UserPrefs.OptionalComponentUpmComponent) { Components.Add(Manager.GetComponent(typeof(UpmComponent))); }
                    if (InstallationEnvironment.UserPrefs.OptionalComponentUpmVdaPluginComponent) { Components.Add(Manager.GetComponent(typeof(UpmVdaPluginComponent))); }
                    if (InstallationEnvironment.UserPrefs.OptionalComponentMpsComponent) { Components.Add(Manager.GetComponent(typeof(MpsComponent))); }
                    if (InstallationEnvironment.UserPrefs.OptionalComponentUplComponent) { Components.Add(Manager.GetComponent(typeof(UplComponent))); }
                    if (InstallationEnvironment.UserPrefs.OptionalComponentSupportabilityTools) {Components.Add(Manager.GetComponent(typeof(SupportabilityToolsComponent)));}
                }
                else
                    if (InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Normal)
                    {
                        Components.Add(Manager.GetComponent(typeof(APPvComponent)));  // never installed before
                        Components.Add(Manager.GetComponent(typeof(UpmComponent))); // installed
                        Components.Add(Manager.GetComponent(typeof(UpmVdaPluginComponent)));    // installed
                        Components.Add(Manager.GetComponent(typeof(MpsComponent))); // installed
                        Components.Add(Manager.GetComponent(typeof(SupportabilityToolsComponent))); // installed
                        // On an upgrade Upl is kept only if a version is already installed. It is
                        // not considered at all when a VDisk component is installed; then the
                        // event reason is set to the unsupported-component message instead.
                        if (InstallationEnvironment.Upgrading)
                        {
                            VDiskComponent component = (VDiskComponent)InstallationEnvironment.Manager.GetComponent(typeof(VDiskComponent));
                            if (component.AVersionIsInstalled)
                            {
                                Log.EventReason = Properties.Resources.PvdUnsupportedComponent;
                            }
                            else
                            {
                                UplComponent upl = (UplComponent)InstallationEnvironment.Manager.GetComponent(typeof(UplComponent));
                                if (upl.AVersionIsInstalled)
                                {
                                    Components.Add(Manager.GetComponent(typeof(UplComponent)));  // installed
                                    InstallationEnvironment.UserPrefs.OptionalComponentUplComponent = true;
                                }

                            }
                        }
                        else
                        {
                            // On a fresh install in normal UI mode Upl is added only on 64-bit
                            // systems, matching the x64-only package in UplComponent.
                            if (InstallationEnvironment.IsX64())
                                Components.Add(Manager.GetComponent(typeof(UplComponent)));  // never installed before
                        }
                    } else
                        if (!upgradingInSilentMode)  //individual components have already been calculated in upgrade silent mode
                        {
                            // MCS master images always get Upm, its VDA plugin, Mps and the
                            // supportability tools, with their flags set, before the include list
                            // is applied. Example: an include list naming only APPv yields those
                            // four plus APPv.
                            if (InstallationEnvironment.UserPrefs.VdaEnvironmentMode == VdaEnvironment.MasterImageMcs)
                            {
                                Components.Add(Manager.GetComponent(typeof(UpmComponent)));     // always install UPM for MCS
                                InstallationEnvironment.UserPrefs.OptionalComponentUpmComponent = true;
                                Components.Add(Manager.GetComponent(typeof(UpmVdaPluginComponent)));     // always install UPM for MCS
                                InstallationEnvironment.UserPrefs.OptionalComponentUpmVdaPluginComponent = true;
                                Components.Add(Manager.GetComponent(typeof(MpsComponent)));     // always install MPS for MCS
                                InstallationEnvironment.UserPrefs.OptionalComponentMpsComponent = true;
                                Components.Add(Manager.GetComponent(typeof(SupportabilityToolsComponent))); 
                                InstallationEnvironment.UserPrefs.OptionalComponentSupportabilityTools = true;

                                AddIncludeAdditionalComponents();
                            } else
                                if (InstallationEnvironment.UserPrefs.VdaEnvironmentMode == VdaEnvironment.MasterImagePvs)
                                {
                                    Components.Add(Manager.GetComponent(typeof(UpmComponent)));
                                    InstallationEnvironment.UserPrefs.OptionalComponentUpmComponent = true;
                                    Components.Add(Manager.GetComponent(typeof(UpmVdaPluginComponent)));
                                    InstallationEnvironment.UserPrefs.OptionalComponentUpmVdaPluginComponent = true;
                                    Components.Add(Manager.GetComponent(typeof(SupportabilityToolsComponent)));
                                    InstallationEnvironment.UserPrefs.OptionalComponentSupportabilityTools = true;

                                    AddIncludeAdditionalComponents();
                                }
                                else
                                    if (InstallationEnvironment.UserPrefs.VdaEnvironmentMode == VdaEnvironment.EndUser)
                                    {
                                        AddIncludeAdditionalComponents();
                                    }
                        }
                        else
                        {
                            //set option components based on what is installed                    

                            if (InstallationEnvironment.Manager.GetComponent(typeof(APPvComponent)).AVersionIsInstalled)
                            {
                                Components.Add(Manager.GetComponent(typeof(APPvComponent)));
                                InstallationEnvironment.UserPrefs.OptionalComponentAPPvComponent = true;
                            }

                            if (InstallationEnvironment.Manager.GetComponent(typeof(UpmComponent)).AVersionIsInstalled)
                            {
                                Components.Add(Manager.GetComponent(typeof(UpmComponent)));
                                InstallationEnvironment.UserPrefs.OptionalComponentUpmComponent = true;
                            }

                            if (InstallationEnvironment.Manager.GetComponent(typeof(UpmVdaPluginComponent)).AVersionIsInstalled)
                            {
                                Components.Add(Manager.GetComponent(typeof(UpmVdaPluginComponent)));
                                InstallationEnvironment.UserPrefs.OptionalComponentUpmVdaPluginComponent = true;
                            }

                            if (InstallationEnvironment.Manager.GetComponent(typeof(MpsComponent)).AVersionIsInstalled)
                            {
                                Components.Add(Manager.GetComponent(typeof(MpsComponent)));
                                InstallationEnvironment.UserPrefs.OptionalComponentMpsComponent = true;
                            }

                            // An installed VDisk component is only logged as an error here. It
                            // neither stops the operation nor changes the component list.
                            if (InstallationEnvironment.Manager.GetComponent(typeof(VDiskComponent)).AVersionIsInstalled)
                            {
                                Log.TraceErr("The PvD component install or upgrade is not supported.");
                            }

                            // On a silent upgrade Upl is kept whenever a version is installed,
                            // with no x64 or environment-mode check, unlike the other paths.
                            if (InstallationEnvironment.Manager.GetComponent(typeof(UplComponent)).AVersionIsInstalled)
                            {
                                Components.Add(Manager.GetComponent(typeof(UplComponent)));
                                InstallationEnvironment.UserPrefs.OptionalComponentUplComponent = true;
                            }

                            if (InstallationEnvironment.Manager.GetComponent(typeof(SupportabilityToolsComponent)).AVersionIsInstalled)
                            {
                                Components.Add(Manager.GetComponent(typeof(SupportabilityToolsComponent)));
                                InstallationEnvironment.UserPrefs.OptionalComponentSupportabilityTools = true;
                            }
                        }
                }
        }

        /// <summary>
        /// Matches each optional component's Name against IncludeAdditionalComponentsList, ignoring
        /// case, and for each match adds the component and sets its flag. Entries that name no
        /// optional component are ignored, and an empty list adds nothing. Nothing is removed, so
        /// components the caller already added stay.
        /// </summary>
        public void AddIncludeAdditionalComponents()
        {
            if(InstallationEnvironment.UserPrefs.IncludeAdditionalComponentsList.Contains(InstallationEnvironment.Manager.GetComponent(typeof(APPvComponent)).Name, StringComparer.OrdinalIgnoreCase))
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

            // Upl is taken from the list only outside end-user mode and only on 64-bit systems.
            // Otherwise a listed Upl is dropped without setting its flag.
            if (InstallationEnvironment.UserPrefs.VdaEnvironmentMode != VdaEnvironment.EndUser && InstallationEnvironment.UserPrefs.IncludeAdditionalComponentsList.Contains(InstallationEnvironment.Manager.GetComponent(typeof(UplComponent)).Name, StringComparer.OrdinalIgnoreCase))
            {
                if (InstallationEnvironment.IsX64())
                {
                    Components.Add(Manager.GetComponent(typeof(UplComponent)));
                    InstallationEnvironment.UserPrefs.OptionalComponentUplComponent = true;
                }
            }

            if (InstallationEnvironment.UserPrefs.IncludeAdditionalComponentsList.Contains(InstallationEnvironment.Manager.GetComponent(typeof(SupportabilityToolsComponent)).Name, StringComparer.OrdinalIgnoreCase))
            {
                Components.Add(Manager.GetComponent(typeof(SupportabilityToolsComponent)));
                InstallationEnvironment.UserPrefs.OptionalComponentSupportabilityTools = true;
            }
        }

    }
}
