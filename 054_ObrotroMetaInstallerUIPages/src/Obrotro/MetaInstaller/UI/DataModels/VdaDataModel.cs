using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Obrotro.MetaInstaller.UI.Controls;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
using Obrotro.MetaInstaller.UI.Pages.Vda.ViewModels;
using Obrotro.MetaInstaller.Vda.Components;

namespace Obrotro.MetaInstaller.UI.DataModels
{
    /// <summary>
    /// VDA data model
    /// </summary>
    public sealed class VdaDataModel : BaseDataModel
    {
        #region Transient parameters

        /// <summary>
        /// A readonly value containing the path to the configuration file we need to read the installed configuration from.
        /// </summary>
        static readonly string AgentConfigurationFilePath = Path.Combine(System.Environment.GetEnvironmentVariable("windir", EnvironmentVariableTarget.Machine) + "\\Temp", "AgentConfig.InstalledConfig.log");
        
        /// <summary>
        /// Kept as local fields rather than in UserPrefs, so these values last only as long as this
        /// instance.
        /// </summary>
        AddressType _addressType;          // AD or MC address type            
        private ActiveDirectoryXdSiteViewModel _siteGuid;
        private AddressType _vdaControllerAddressType;         // The address type for the VDA to delivery controller connection (no-MCS)
        readonly ConfigurationData _agentConfigurationData;
        #endregion
           
        /// <summary>
        /// Constructor
        /// </summary>
        public VdaDataModel()
        {
            var agentComponent = InstallationEnvironment.Manager.GetComponent<BrokerAgentComponent>();

            Guid xdSiteGuid;

            //  Pre-set wherever we're going to store our controller addresses
            if (InstallationEnvironment.InstallationMode == InstallMode.Reconfigure || InstallationEnvironment.Upgrading || agentComponent.AVersionIsInstalled)
            {
                try
                {
                    // Asks the agent tool to dump its current settings into the file at
                    // AgentConfigurationFilePath, which is then read back. Any failure here or in
                    // the read falls back to empty settings, so later steps always have a non-null
                    // object.
                    ConfigUtilities.ExecuteBrokerAgentConfigurationTool("/ExecutionMode:DumpConfiguration ");
                    _agentConfigurationData = ConfigurationData.ReadFromXmlFile(AgentConfigurationFilePath);
                }
                catch (Exception exc)
                {
                    Log.TraceErr(exc.Message);
                    _agentConfigurationData = new ConfigurationData();
                }

                //  We will use the info from what we found in the agent config if we haven't provided our own specific settings
                string controllerAddressesToUse = _agentConfigurationData.ControllerNames;
                // Values the user supplied win over those read from the installed agent; an empty
                // string counts as not supplied.
                if (!string.IsNullOrEmpty(UserPrefs.ControllerNames))
                    controllerAddressesToUse = UserPrefs.ControllerNames;

                string farmGuidToUse = _agentConfigurationData.FarmGuid;
                if (!string.IsNullOrEmpty(UserPrefs.FarmGuid))
                    farmGuidToUse = UserPrefs.FarmGuid;

                // Populate the controller addresses and pick one address type
                if (!string.IsNullOrEmpty(controllerAddressesToUse))
                {
                    foreach (string controllerAddress in controllerAddressesToUse.Split(' '))
                    {
                        // Empty pieces from repeated spaces are skipped here, unlike the
                        // non-upgrade path below.
                        if (!string.IsNullOrEmpty(controllerAddress))
                        { 
                            ControllerAddresses.Add(new AddressViewModel
                                {
                                   Address = controllerAddress, 
                                   Index = ControllerAddresses.Count + 1
                                });
                        }
                    }
                    // Explicit controller addresses take precedence over a site GUID even when
                    // both exist.
                    AddressType = AddressType.RegistryBasedEntry;
                    xdSiteGuid = Guid.Empty;
                }
                else if (!string.IsNullOrEmpty(farmGuidToUse))
                {
                    //  We've set the farm guid if we're configuring with FMA
                    UserPrefs.FarmGuid = farmGuidToUse;

                    try
                    {
                        // Throws on text that is not a GUID; that case drops to ConfigureLater
                        // with an empty site rather than failing the wizard.
                        xdSiteGuid = new Guid(UserPrefs.FarmGuid);

                        AddressType = AddressType.ActiveDirectory;
                    }
                    catch (Exception)
                    {
                        Log.TraceErr("Error whilst parsing site guid ({0}), ignoring.", UserPrefs.FarmGuid);
                        xdSiteGuid = Guid.Empty;
                        AddressType = AddressType.ConfigureLater;
                    }
                }
                else
                {
                    // Default to registry because there is no registry info at all
                    AddressType = AddressType.RegistryBasedEntry;
                    xdSiteGuid = Guid.Empty;
                }

                // A user-set port wins; otherwise the one from the installed agent is used, which
                // may be null.
                WcfPort = UserPrefs.WcfPort ?? _agentConfigurationData.WcfPort;

                // Null compares false on both sides, so a missing port is left as null. Only
                // values outside 0 to 65535 are reset to 80.
                if (WcfPort > 65535 || WcfPort < 0)
                {
                    Log.TraceMsg("Fixing port number from " + WcfPort + " to " + int.Parse("80", CultureInfo.InvariantCulture));
                    WcfPort = int.Parse("80", CultureInfo.InvariantCulture);
                }
            }
            else
            {
                //  Default behavior for our tertiary execution paths.
                if (!string.IsNullOrEmpty(UserPrefs.ControllerNames))
                {
                    // No empty-entry filter here, so "a  b" yields an empty address at index 2.
                    foreach (string controllerAddress in UserPrefs.ControllerNames.Split(' '))
                    {
                        ControllerAddresses.Add(new AddressViewModel
                            {
                                Address = controllerAddress, 
                                Index = ControllerAddresses.Count + 1
                            });
                    }

                    AddressType = AddressType.RegistryBasedEntry;
                    xdSiteGuid = Guid.Empty;
                }
                else if (!string.IsNullOrEmpty(UserPrefs.FarmGuid))
                {
                    // Convert from string representation to Guid object
                    try
                    {
                        xdSiteGuid = new Guid(UserPrefs.FarmGuid);

                        AddressType = AddressType.ActiveDirectory;
                    }
                    catch (Exception)
                    {
                        Log.TraceErr("Error whilst parsing site guid ({0}), ignoring.", UserPrefs.FarmGuid);
                        xdSiteGuid = Guid.Empty;
                        AddressType = AddressType.ConfigureLater;
                    }
                }
                else
                {
                    // Default to registry because there is no registry info at all
                    AddressType = AddressType.RegistryBasedEntry;
                    xdSiteGuid = Guid.Empty;
                }
            }

            // Both address types start equal, but after this they are stored and changed
            // separately.
            VdaControllerAddressType = AddressType;

            CeipConfigure = TelemetryHelper.CallHomeCanBeConfigured();

            // Site GUID data model
            SiteGuid = new ActiveDirectoryXdSiteViewModel(xdSiteGuid, null);
            // Every time SiteGuid is replaced, its GUID text is copied back into
            // UserPrefs.FarmGuid; an empty site writes the all-zero GUID text.
            RegisterOnPropertyChangedHandler(() => SiteGuid, () => UserPrefs.FarmGuid = SiteGuid.Guid.ToString());
        }

        /// <summary>
        /// Gets or sets the environment mode
        /// </summary>
        public VdaEnvironment Environment
        {
            get
            {
                return UserPrefs.VdaEnvironmentMode;
            }
            set
            {
                // Set directly without raising a change notification.
                UserPrefs.VdaEnvironmentMode = value;

                // For backwards compatability
                UserPrefs.MasterImage = (value == VdaEnvironment.RemotePC) == false;
            }
        }

        /// <summary>
        /// Gets or sets if we should optimize the VDA for running on a virtual machine
        /// </summary>
        public bool OptimizeVirtualMachine
        {
            get
            {
                return UserPrefs.OptimizeVirtualMachine;
            }
            set
            {
                OnPropertyChanged(() => UserPrefs.OptimizeVirtualMachine, value, () => OptimizeVirtualMachine);
            }
        }

        /// <summary>
        /// Gets or sets if we should configure Windows Remote Assistance
        /// </summary>
        public bool ConfigureRemoteAssistance
        {
            get
            {
                return UserPrefs.ConfigureRemoteAssistance;
            }
            set
            {
                OnPropertyChanged(() => UserPrefs.ConfigureRemoteAssistance, value, () => ConfigureRemoteAssistance);
            }
        }

        /// <summary>
        /// Gets or sets if we should configure the VDA's UDP ports for local host cache
        /// </summary>
        public bool ConfigureUdpPorts
        {
            get
            {
                return UserPrefs.ConfigureUdpPorts;
            }
            set
            {
                OnPropertyChanged(() => UserPrefs.ConfigureUdpPorts, value, () => ConfigureUdpPorts);
            }
        }

        /// <summary>
        /// Gets or sets the port number that the VDA can configure all the Delivery Controllers on
        /// </summary>
        public int? WcfPort
        {
            get
            {
                return UserPrefs.WcfPort;
            }
            set
            {
                OnPropertyChanged(() => UserPrefs.WcfPort, value, () => WcfPort);
            }
        }

        /// <summary>
        /// Gets or sets whether we should install the MCSIO driver's support for write caching.
        /// </summary>
        public bool InstallMcsioWriteCachingDriver
        {
            get
            {
                return UserPrefs.InstallMcsioWriteCachingDriver;
            }
            set
            {
                OnPropertyChanged(() => UserPrefs.InstallMcsioWriteCachingDriver, value, () => InstallMcsioWriteCachingDriver);
            }
        }

        /// <summary>
        /// A simple utility property wrapper for binding the check box of the App-V component in the UI.
        /// </summary>
        public bool SelectAppVComponent
        {
            get
            {
                return UserPrefs.OptionalComponentAPPvComponent;
            }

            set
            {
                // The option is found by its localized title with an ordinal compare, so if the
                // resource text differs from the option title, every write is ignored. A missing
                // or disabled option also drops the write without notice, so the getter keeps
                // returning the old value.
                var optionToUse = ((from option in OptionalComponents where string.Compare(option.Title, Resources.PageStrings.OptionalComponentVdaPage_AppVDescription, StringComparison.Ordinal) == 0 select option)).FirstOrDefault();
                if (optionToUse != null && optionToUse.Enabled)
                    OnPropertyChanged(() => UserPrefs.OptionalComponentAPPvComponent, value, () => SelectAppVComponent);
            }
        }

        /// <summary>
        /// A simple utility property wrapper for binding the check box of the UPL component in the UI.
        /// </summary>
        public bool SelectUplComponent
        {
            get
            {
                return UserPrefs.OptionalComponentUplComponent;
            }

            set
            {
                var optionToUse = ((from option in OptionalComponents where string.Compare(option.Title, Resources.PageStrings.OptionalComponentVdaPage_UPLDescription, StringComparison.Ordinal) == 0 select option)).FirstOrDefault();
                if (optionToUse != null && optionToUse.Enabled)
                    OnPropertyChanged(() => UserPrefs.OptionalComponentUplComponent, value, () => SelectUplComponent);
            }
        }

        /// <summary>
        /// A simple utility property wrapper for binding the check box of the UPM component in the UI.
        /// </summary>
        public bool SelectUpmComponent
        {
            get
            {
                return UserPrefs.OptionalComponentUpmComponent;
            }

            set
            {
                var optionToUse = ((from option in OptionalComponents where string.Compare(option.Title, Resources.PageStrings.OptionalComponentVdaPage_UpmDescription, StringComparison.Ordinal) == 0 select option)).FirstOrDefault();
                if (optionToUse != null && optionToUse.Enabled)
                    OnPropertyChanged(() => UserPrefs.OptionalComponentUpmComponent, value, () => SelectUpmComponent);
            }
        }

        /// <summary>
        /// A simple utility property wrapper for binding the check box of the UPM VDA Plugin component in the UI.
        /// </summary>
        public bool SelectUpmVdaPluginComponent
        {
            get
            {
                return UserPrefs.OptionalComponentUpmVdaPluginComponent;
            }

            set
            {
                var optionToUse = ((from option in OptionalComponents where string.Compare(option.Title, Resources.PageStrings.OptionalComponentVdaPage_UpmVdaPluginDescription, StringComparison.Ordinal) == 0 select option)).FirstOrDefault();
                if (optionToUse != null && optionToUse.Enabled)
                    OnPropertyChanged(() => UserPrefs.OptionalComponentUpmVdaPluginComponent, value, () => SelectUpmVdaPluginComponent);
            }
        }

        /// <summary>
        /// A simple utility property wrapper for binding the check box of the MPS component in the UI.
        /// </summary>
        public bool SelectMpsComponent
        {
            get
            {
                return UserPrefs.OptionalComponentMpsComponent;
            }

            set
            {
                var optionToUse = ((from option in OptionalComponents where string.Compare(option.Title, Resources.PageStrings.OptionalComponentVdaPage_MpsDescription, StringComparison.Ordinal) == 0 select option)).FirstOrDefault();
                if (optionToUse != null && optionToUse.Enabled)
                    OnPropertyChanged(() => UserPrefs.OptionalComponentMpsComponent, value, () => SelectMpsComponent);
            }
        }

        /// <summary>
        /// A simple utility property wrapper for binding the check box of the Supportability tool component in the UI.
        /// </summary>
        public bool SelectSupportabilityToolsComponent
        {
            get
            {
                return UserPrefs.OptionalComponentSupportabilityTools;
            }

            set
            {
                var optionToUse = ((from option in OptionalComponents where string.Compare(option.Title, Resources.PageStrings.OptionalComponentVdaPage_SupportabilityToolsDescription, StringComparison.Ordinal) == 0 select option)).FirstOrDefault();
                if (optionToUse != null && optionToUse.Enabled)
                    OnPropertyChanged(() => UserPrefs.OptionalComponentSupportabilityTools, value, () => SelectSupportabilityToolsComponent);
            }
        }

        /// <summary>
        /// Gets or sets the AD or MC address type 
        /// </summary>
        public AddressType AddressType
        {
            get
            {
                return _addressType;
            }

            set
            {
                // Unlike most properties, this value lives only in this model and is never written
                // to UserPrefs here.
                OnPropertyChanged(ref _addressType, value, () => AddressType);
            }
        }

        /// <summary>
        /// Gets or sets the site view model used for the active directory based configuration
        /// </summary>
        public ActiveDirectoryXdSiteViewModel SiteGuid
        {
            get
            {
                return _siteGuid;
            }
            set
            {
                OnPropertyChanged(ref _siteGuid, value, () => SiteGuid);
            }
        }

        /// <summary>
        /// Gets or sets whether we should enable UPL.
        /// </summary>
        public bool EnableUpl
        {
            get
            {
                return UserPrefs.EnableUpl;
            }
            set
            {
                OnPropertyChanged(() => UserPrefs.EnableUpl, value, () => EnableUpl);
            }
        }

        /// <summary>
        /// Gets or sets the address type for the VDA to the delivery controller configuration mode
        /// </summary>
        public AddressType VdaControllerAddressType
        {
            get
            {
                return _vdaControllerAddressType;
            }

            set
            {
                OnPropertyChanged(ref _vdaControllerAddressType, value, () => VdaControllerAddressType);
            }
        }
    }
}
