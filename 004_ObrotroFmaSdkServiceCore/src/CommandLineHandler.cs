/*
 * Handles a Windows service executable's command line for installing, uninstalling, showing
 * settings and dumping a database schema. The constructor reads WCF endpoints from the
 * executable's configuration. LoadSettings derives default ports and the log file from them, and
 * the parsed options then overwrite those values through their callbacks. Initialize must run
 * before ProcessCommandLine. ProcessCommandLine either installs and restarts the service, or stops
 * it and removes its firewall rules, registry values, URL reservations and configuration file.
 * Install rewrites endpoint addresses, reserves HTTP URLs under an SDDL, saves the configuration
 * and can open firewall ports. Derived classes extend the behavior through the virtual option,
 * settings, port and endpoint hooks.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel.Configuration;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Fma.Sdk.Platform;
using Obrotro.Fma.Sdk.Utilities.Service;
using Obrotro.Fma.Sdk.Registry;
using Obrotro.Fma.Sdk.Utilities.Config;
using Obrotro.Fma.Sdk.ServiceCore.Pipc;

namespace Obrotro.Fma.Sdk.ServiceCore
{
    /// <summary>
    /// Collects the parameters typically passed on the command line for a service.
    /// Provides some default behaviors for common command line options.
    /// </summary>
    public abstract class CommandLineHandler<T> where T : ServiceCore
    {
        /// <summary>
        /// Constructor for command line handler
        /// </summary>
        /// <param name="serviceSchemaLoaderAssembly">An assembly containg all component schema and property descriptions</param>
        protected CommandLineHandler(Assembly serviceSchemaLoaderAssembly)
        {
            // Resolved first because LoadSettings, GetEndpointPort and the install and uninstall
            // paths all read endpoint tables and names from it.
            Constants = TypeResolver<IConstants>.Instance;
            this.serviceSchemaLoaderAssembly = serviceSchemaLoaderAssembly;
            // Endpoints come from the running executable's own configuration file at construction
            // time. If that file has no services section, ServiceEndpoints stays null, and
            // GetEndpointPort and RemoveUrls skip their endpoint lookups.
            ServiceModelSectionGroup serviceModelSection =
                ServiceModelSectionGroup.GetSectionGroup(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None));
            // Note: FxCop complains about method calls on a property.  This is required because
            // the property is a member of a ConfigurationElement.  One other way to address this
            // might be to design and implement a <component/> configuration section and not mess
            // with XML iteration at all.
            if (serviceModelSection != null && serviceModelSection.Services != null
                && serviceModelSection.Services.Services != null)
            {
                // Flattens the endpoints of every configured service into one list, skipping
                // services that have no endpoints collection.
                ServiceEndpoints =
                    serviceModelSection.Services.Services
                                       .OfType<ServiceElement>().Where(service => service.Endpoints != null)
                                       .SelectMany(service => service.Endpoints.OfType<ServiceEndpointElement>())
                                       .ToList();
            }
        }

        /// <summary>
        /// Constants for the service as provided by the client library (not by the service itself).
        /// </summary>
        protected IConstants Constants { get; private set; }

        /// <summary>
        /// Set by the Show option; Initialize then prints the settings and returns false.
        /// </summary>
        protected bool ShowSettings { get; set; }

        /// <summary>
        /// Set by the Debug option; Initialize breaks into the debugger right after parsing.
        /// </summary>
        protected bool BreakOnRun { get; set; }

        /// <summary>
        /// Set by the Help option; Initialize then prints the usage text and returns false.
        /// </summary>
        protected bool ShowUsage { get; set; }

        /// <summary>
        /// Defaults to true, so a command line without Install or Uninstall still installs; the
        /// Uninstall option sets it to false.
        /// </summary>
        protected bool InstallSettings { get; set; } = true;

        /// <summary>
        /// Non-null only when DumpSchema is given; its value is the data store name handed to
        /// DumpDatabaseSchema.
        /// </summary>
        protected string DumpSchemaDataStore { get; set; }

        protected IList<ServiceEndpointElement> ServiceEndpoints { get; private set; }

        private readonly IFmaLog log = Loggers.Base;

        private readonly Assembly serviceSchemaLoaderAssembly;

        /// <summary>
        /// Port for SDK endpoints. LoadSettings fills it from configuration or with 80, the SdkPort
        /// option overrides it, and it also serves as the fallback when svcPort is null.
        /// </summary>
        private ushort? sdkPort;

        /// <summary>
        /// Port for the remaining endpoints. It stays null when no InterService or EnvironmentTest
        /// endpoint is configured and SvcPort is absent.
        /// </summary>
        private ushort? svcPort;

        /// <summary>
        /// Has three states. Null leaves the LogFileName app setting untouched on install, empty
        /// (from ClearLogfile) writes an empty value, and any other value is resolved to a full
        /// path.
        /// </summary>
        private string logFileName;

        /// <summary>
        /// Cleared by Quiet; controls only the stop and start messages printed by StopStartService.
        /// </summary>
        private bool outputStatusMessages = true;

        /// <summary>
        /// Set by ConfigureFirewall; without it, Install does not touch the firewall.
        /// </summary>
        private bool openFirewall;

        /// <summary>
        /// Set by Upgrade and passed to the configuration loader at the start of Install.
        /// </summary>
        private bool upgrade;

        /// <summary>
        /// Simple wrapper to handle certain early service initialization functions:
        /// parsing command line arguments, probing available environment etc.
        /// </summary>
        public virtual bool Initialize(string[] args)
        {
            // Runs before parsing, so configuration-derived values act as defaults that the option
            // callbacks overwrite. Example: with an SDK endpoint on port 8080 in configuration and
            // SdkPort 9000 given, sdkPort ends as 9000; without SdkPort it stays 8080.
            LoadSettings();
            var parser = new CommandLineOptions
            {
                UsageHeader = Resources.UsageTextHeader(Constants.ServiceDisplayName),
                UsageOptionsHeader = null,
            };
            // Virtual, so derived classes can register further options here before the parse.
            InitializeOptions(parser);
            parser.Parse(args);
            
            if (BreakOnRun)
            {
                System.Diagnostics.Debugger.Break();
            }

            // The checks run in this order, so Show takes precedence over Help and DumpSchema when
            // several are given. A false result marks that the command line was fully handled
            // here.
            if (ShowSettings)
            {
                DisplaySettings();
                return false;
            }

            if (ShowUsage)
            {
                Console.WriteLine(parser.UsageText());
                return false;
            }

            if (DumpSchemaDataStore != null)
            {
                DumpDatabaseSchema(DumpSchemaDataStore);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Well, it's just a utility method to help clients verify if the user is local administrator, that's all.
        /// </summary>
        /// <returns>Whether user is local administrator or not</returns>
        public bool VerifyUserIsLocalAdmin()
        {
            // Tests the current process identity for membership in the built-in Administrators
            // role and prints a message to standard error when it is not a member.
            var principal = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent());
            if (!principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator))
            {
                Console.Error.WriteLine(Resources.UserNotLocalAdmin);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Helper to process the command line.  Primarily meant to handle service installation/initial configuration.
        /// </summary>
        /// <returns>Exit code to return from the application</returns>
        public virtual int ProcessCommandLine()
        {
            var eventLog = TypeResolver<IEventLog>.Instance;
            try
            {
                // A missing domain only produces a warning on the console and in the event log;
                // processing continues either way.
                if (string.IsNullOrEmpty(ComputerName.ActiveDirectoryDomain))
                {
                    Console.WriteLine(Resources.MachineIsNotDomainJoinedWarning);
                    eventLog.RaiseMachineIsNotDomainJoinedWarning();
                }
            }
            catch (System.Security.Authentication.AuthenticationException)
            {
                // An authentication failure while querying the domain gets its own console text
                // but raises the same event-log warning.
                Console.WriteLine(Resources.FailedToAuthenicateWarning);
                eventLog.RaiseMachineIsNotDomainJoinedWarning();
            }

            // On install, the configuration is rewritten and saved before the service restarts, so
            // the service starts with the new settings. On uninstall, the service is stopped
            // first, and then its firewall, registry, URL and configuration state is removed.
            if (InstallSettings)
            {
                Install(Constants.ServiceRegistryName, Constants.WcfEndpoints, Constants.UpgradeInfo);
                StopStartService(Constants.ServiceRegistryName, Constants.ServiceDisplayName, true);
            }
            else
            {
                StopStartService(Constants.ServiceRegistryName, Constants.ServiceDisplayName, false);
                Uninstall(Constants.SiteSchemaName, Constants.ServiceRegistryName);
            }

            // Returns 0 regardless of outcome. Failures inside the steps are either printed and
            // skipped, or propagate as exceptions.
            return 0;
        }

        /// <summary>
        /// Setup this services command line interface options
        /// </summary>
        /// <param name="options"></param>
        protected virtual void InitializeOptions(CommandLineOptions options)
        {
            // Each option's callback only records state in fields; nothing acts until Initialize
            // and ProcessCommandLine read that state.
            options
                .Add("?|Help", () => ShowUsage = true, Resources.UsageTextHelp)
                .Add("Show", () => ShowSettings = true, Resources.UsageTextShow)
                .Add<string>("Logfile", "file", file => logFileName = file, Resources.UsageTextLogfile)
                .Add("ClearLogfile", () => logFileName = string.Empty, Resources.UsageTextClearLogfile)
                .Add("ConfigureFirewall", () => openFirewall = true, Resources.UsageTextFirewall)
                .Add<ushort>("SdkPort", "port", port => sdkPort = port, Resources.UsageTextSdkPort)
                .Add<ushort>("SvcPort", "port", port => svcPort = port, Resources.UsageTextSvcPort, null, "SdkPort")
                .Add("Debug", () => BreakOnRun = true)
                .Add<string>("DumpSchema", "dataStore", dataStore => DumpSchemaDataStore = dataStore)
                .Add("Uninstall", () => InstallSettings = false, Resources.UsageTextUninstall)
                .Add("Upgrade", () => upgrade = true, Resources.UsageTextUpgrade)
                .Add("Quiet", () => outputStatusMessages = false, Resources.UsageTextQuiet)

                // This must be the last command line option processed with long style name.
                .Add("Install", () => InstallSettings = true, Resources.UsageTextInstall);
        }

        /// <summary>
        /// Clients may override this virtual method to perform any load settings necessary before
        /// a command line is processed.
        /// </summary>
        protected virtual void LoadSettings()
        {
            // Without a configured SDK endpoint, the SDK port defaults to 80; svcPort has no
            // default and may stay null.
            sdkPort = GetEndpointPort("SDK") ?? 80;
            svcPort = GetEndpointPort("InterService", "EnvironmentTest");
            // Stays null if the app setting is absent, which leaves the setting unchanged on
            // install.
            logFileName = ConfigurationManager.AppSettings["LogFileName"];
        }

        /// <summary>
        /// Retrieves the port required for the endpoint like "SDK" or "InterService" as configured in the config file.
        /// If the endpoint details are not configured or well-known then the return value would be null.
        /// </summary>
        /// <param name="interfaceTypes">Interface types of the endpoints e.g. "SDK" or "InterService" etc</param>
        /// <returns>Port required for the endpoint or null if not configured or unknown</returns>
        protected ushort? GetEndpointPort(params string[] interfaceTypes)
        {
            ushort? endpointPort = null;
            if (ServiceEndpoints != null)
            {
                // Takes the first endpoint-type entry whose interface type is any of the requested
                // names. When none matches, FirstOrDefault yields the default pair, whose Key is
                // null. With several names, the dictionary's enumeration order decides which entry
                // wins, not the order of the names.
                var endpointContract = Constants.WcfEndpoints.FirstOrDefault(e => interfaceTypes.Contains(e.Value)).Key;
                if (endpointContract != null)
                {
                    // Matches the configured contract name against the type's full name, ignoring
                    // case.
                    var serviceEndpoint = ServiceEndpoints.FirstOrDefault(e => e.Contract.Equals(endpointContract.FullName, StringComparison.OrdinalIgnoreCase));
                    if (serviceEndpoint != null)
                    {
                        // The URI port is narrowed to ushort.
                        endpointPort = (ushort)serviceEndpoint.Address.Port;
                    }
                }
            }

            return endpointPort;
        }

        /// <summary>
        /// Clients may override this virtual method to display more setting on the Show command line option.
        /// </summary>
        protected virtual void DisplaySettings()
        {
            // Each value is printed only when it is set.
            if (logFileName != null)
            {
                Console.WriteLine(Resources.LogFile(logFileName));
            }

            if (sdkPort.HasValue)
            {
                Console.WriteLine(Resources.SDKPort(sdkPort.Value));
            }

            if (svcPort.HasValue)
            {
                Console.WriteLine(Resources.SvcPort(svcPort.Value));
            }
        }

        /// <summary>
        /// Application may return a list of ports to be opened - defaults to ports for SDK and Interservice Communication
        /// </summary>
        /// <returns>Set of firewall ports to open</returns>
        protected virtual HashSet<ushort> FirewallPortsToOpen()
        {
            // A set, so equal SDK and service ports (for example both 80) produce a single
            // firewall entry.
            var ports = new HashSet<ushort>();

            if (sdkPort.HasValue)
            {
                ports.Add(sdkPort.Value);
            }

            if (svcPort.HasValue)
            {
                ports.Add(svcPort.Value);
            }

            return ports;
        }

        /// <summary>
        /// Keys are interface-type names, matched against the endpoint types' values in
        /// ReserveUrlsAndUpdateEndpoints. Only SDK gets an explicit entry here, over plain HTTP
        /// with the remote-access binding. Endpoints of every other interface type fall to the
        /// default rule and use svcPort.
        /// </summary>
        protected virtual Dictionary<string, EndpointPort> EndpointPortsToReserve()
        {
            var endpointPortsToReserve = new Dictionary<string, EndpointPort>();

            if (sdkPort.HasValue)
            {
                endpointPortsToReserve["SDK"] = new EndpointPort(sdkPort.Value, httpBindingConfiguration: "WsHttpBindingForRemoteAccess");
            }

            return endpointPortsToReserve;
        }

        /// <summary>
        /// Keys name entries from NonWcfEndpointsToReserve; only those with an entry here are
        /// reserved during install. Empty by default.
        /// </summary>
        protected virtual Dictionary<string, EndpointPort> NonWcfEndpointPortsToReserve()
        {
            return new Dictionary<string, EndpointPort>();
        }

        /// <summary>
        /// Maps app-setting keys to non-WCF endpoint URLs. Install reserves them, and RemoveUrls
        /// also clears their reservations. Empty by default.
        /// </summary>
        protected virtual IDictionary<string, Uri> NonWcfEndpointsToReserve()
        {
            return new Dictionary<string, Uri>();
        }

        protected virtual void RemoveUrlReservation(IEnumerable<ComponentUrl> reservedUrls)
        {
            if (reservedUrls != null)
            {
                // Materialized once because the sequence is enumerated twice: once for tracing and
                // once for removal.
                var urls = reservedUrls.ToList();
                using (var httpApi = new HttpApi())
                {
                    log.TraceMsg("Clearing registration...");
                    urls.ForEach(x => log.TraceMsg("{0}", x.IsSsl ? x.SslUrl : x.Url));
                    httpApi.RemoveUrlReservations(urls);
                }
            }
        }

        /// <summary>
        /// Common installation function - left protected for adventurous override.  Be advised
        /// that this is a work in progress.
        /// </summary>
        /// <param name="serviceName">registered service name</param>
        /// <param name="endpointTypes">Type and InterfaceType pairings which define the types of endpoints defined and their purpose.</param>
        /// <param name="upgradeInfo">defines how an older installation might be upgraded</param>
        protected void Install(string serviceName, IDictionary<Type, string> endpointTypes, ServiceUpgradeInfo upgradeInfo)
        {
            // Load the contents of the configuration file, if any, then apply command line options
            ConfigFileManager configuration = new ConfigFileManager();
            // The upgrade flag and upgrade info govern how an older configuration is loaded before
            // the options are applied.
            configuration.Load(upgrade, upgradeInfo);

            // Yields each typed endpoint element paired with its interface-type name. The elements
            // belong to the loaded configuration, so changing their addresses changes what Save
            // writes.
            var endpoints = configuration.GetTypedEndpoints(typeof(T), endpointTypes.Keys.ToDictionary(k => k, k => endpointTypes[k]));
            // A hardened service gets an SDDL computed from its name; otherwise a fixed SDDL
            // string is used. The same SDDL is applied to all WCF and non-WCF URL reservations.
            string sddl = ServiceSecurity.HardenService(serviceName)
                              ? ServiceSecurity.ComputeServiceSddlFromName(serviceName)
                              : "D:(A;;GX;;;S-1-5-20)";
            // WCF endpoints are handled first, then non-WCF ones, all before Save, so the new
            // addresses and app settings are written to the file.
            ReserveUrlsAndUpdateEndpoints(sddl, endpoints);

            var nonWcfEndpoints = NonWcfEndpointsToReserve();
            foreach (KeyValuePair<string, Uri> nonWcfEndpoint in nonWcfEndpoints)
            {
                log.TraceMsg("Non-WCF endpoint found: {0}", nonWcfEndpoint);
            }

            ReserveNonWcfUrlsAndUpdateEndpoints(sddl, nonWcfEndpoints, configuration);

            // Example: logFileName logs\svc.log with the assembly in C:\Svc becomes
            // C:\Svc\logs\svc.log. An absolute name passes through Path.Combine unchanged.
            if (logFileName != null)
            {
                string logFile = string.Empty;
                if (logFileName.Length > 0)
                {
                    logFile = Path.GetFullPath(Path.Combine(new FileInfo(serviceSchemaLoaderAssembly.Location).Directory.FullName, logFileName));
                }

                configuration.SetAppSetting("LogFileName", logFile);
            }

            // Saved before the firewall step, so configuration changes persist even if firewall
            // setup throws anything other than PlatformNotSupportedException.
            configuration.Save();

            if (openFirewall)
            {
                try
                {
                    var firewallPortsToOpen = FirewallPortsToOpen();
                    log.TraceMsg("Opening firewall ports, {0}", string.Join(",", firewallPortsToOpen));
                    Firewall.SetPortExclusions(serviceName, firewallPortsToOpen);
                }
                catch (PlatformNotSupportedException pe)
                {
                    // Where per-port rules are unsupported, an exclusion for the calling
                    // executable is added instead, and the user is told that the ports were not
                    // opened.
                    log.TraceMsg("{0}", pe.Message);
                    Firewall.AddExclusionForCallingExecutable();

                    Console.Error.WriteLine(Resources.FailedToOpenFirewallPorts);
                }
            }
        }

        /// <summary>
        /// Common function for stopping/starting services - left protected for adventurous override.  Be advised
        /// that this is a work in progress.
        /// </summary>
        /// <param name="serviceName">registered service name</param>
        /// <param name="serviceDisplayName">display name for service</param>
        /// <param name="restart">indicates whether the service should be restarted</param>
        protected void StopStartService(string serviceName, string serviceDisplayName, bool restart)
        {
            // ServiceController needs the service to be registered; reading Status for an unknown
            // name throws InvalidOperationException.
            using (var serviceController = new ServiceController(serviceName))
            {
                // Any service that is neither stopped nor stopping gets stopped, including paused
                // and start-pending ones.
                if (serviceController.Status != ServiceControllerStatus.Stopped && serviceController.Status != ServiceControllerStatus.StopPending)
                {
                    if (outputStatusMessages)
                    {
                        Console.WriteLine(Resources.StoppingService(serviceDisplayName));
                    }

                    // A service that is still starting is first allowed to reach Running, so the
                    // stop request goes to a settled service. Each wait gives up after two minutes
                    // by throwing a timeout exception.
                    if (serviceController.Status == ServiceControllerStatus.StartPending)
                    {
                        serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(2));
                    }

                    serviceController.Stop();
                    serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(2));
                }

                // With restart set, the service is started whether or not it was running before.
                if (restart)
                {
                    if (outputStatusMessages)
                    {
                        Console.WriteLine(Resources.StartingService(serviceDisplayName));
                    }

                    serviceController.Start();
                    serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(2));
                }
            }
        }

        /// <summary>
        /// Common uninstallation functions - left protected for adventurous override.  Be advised
        /// that this is a work in progress.
        /// </summary>
        /// <param name="schemaName">registered schema name</param>
        /// <param name="serviceName"></param>
        protected void Uninstall(string schemaName, string serviceName)
        {
            // Firewall removal goes first. A failure here is reported, and uninstall continues
            // with the registry and configuration.
            log.TraceMsg("Clearing firewall...");

            // Clear the firewall settings first
            try
            {
                Firewall.RemovePortExclusions(serviceName);
            }
            catch (PlatformNotSupportedException pe)
            {
                log.TraceMsg("{0}", pe.Message);
                Firewall.RemoveExclusionForCallingExecutable();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(Resources.FailedToRemoveFirewall(e.Message));
                // Walks the inner-exception chain so that each nested message is printed,
                // innermost last.
                while (e.InnerException != null)
                {
                    Console.Error.WriteLine(Resources.ErrorDetails(e.InnerException.Message));
                    e = e.InnerException;
                }
            }

            RegistryDeleteKeyTree(schemaName);

            log.TraceMsg("Getting configuration...");
            var configFile = ConfigFileManager.ConfigurationFilePath();
            log.TraceMsg("{0}", configFile);
            // When the configuration file is already gone, URL reservations are not removed
            // either, because the early return skips RemoveUrls.
            if (!File.Exists(configFile))
            {
                log.TraceMsg("Config already cleared.");
                return;
            }

            // Runs while the configuration file still exists; the endpoints it removes were read
            // from configuration in the constructor.
            RemoveUrls();

            log.TraceMsg("Clearing configuration...");

            File.Delete(configFile);
        }

        /// <summary>
        /// Reserves each non-WCF URL on the given port and records the resulting address as an app
        /// setting keyed by the endpoint name. A failure for one URL is printed and the rest
        /// continue. A net.pipe URL yields null and writes no setting.
        /// </summary>
        private void ReserveNonWcfUrlsAndUpdateEndpoints(ushort? port, string sddl, Dictionary<string, Uri> urls, ConfigFileManager configuration)
        {
            foreach (var url in urls)
            {
                log.TraceMsg("ReserveNonWcfUrls: Processing {0} for port {1}", url.Value, port);

                try
                {
                    var endpointUrl = ReserveUrl(port, sddl, url.Value);

                    if (endpointUrl != null)
                    {
                        configuration.SetAppSetting(url.Key, endpointUrl.ToString());
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(Resources.SetUrlFailed(e.Message));
                }
            }
        }

        private void ReserveNonWcfUrlsAndUpdateEndpoints(string sddl, IDictionary<string, Uri> endpoints, ConfigFileManager configuration)
        {
            // Only endpoints whose key has an entry in NonWcfEndpointPortsToReserve are reserved,
            // with the scheme forced to https or http per that entry. Because dictionary keys are
            // unique, each pass picks at most one endpoint.
            var nonWcfEndpointPortsToReserve = NonWcfEndpointPortsToReserve();
            foreach (var endpointPortToReserve in nonWcfEndpointPortsToReserve)
            {
                var endpointPort = endpointPortToReserve.Value;

                var endpointsToBeModified = endpoints.Where(x => x.Key == endpointPortToReserve.Key).ToList();
                var modifiedEndpoints = new Dictionary<string, Uri>();
                foreach (var endpoint in endpointsToBeModified)
                {
                    log.TraceMsg("Processing non-WCF endpoint: {0}", endpoint);
                    var endpointUri = new UriBuilder(endpoint.Value)
                    {
                        Scheme = endpointPort.RequireHttps ? "https" : "http"
                    };

                    modifiedEndpoints.Add(endpoint.Key, endpointUri.Uri);
                }

                ReserveNonWcfUrlsAndUpdateEndpoints(endpointPort.Port, sddl, modifiedEndpoints, configuration);
            }
        }

        private void ReserveUrlsAndUpdateEndpoints(string sddl, IEnumerable<Tuple<ServiceEndpointElement, string>> endpoints)
        {
            var endpointPortsToReserve = EndpointPortsToReserve();
            foreach (var endpointPortToReserve in endpointPortsToReserve)
            {
                var endpointPort = endpointPortToReserve.Value;
                // A lazy query: the reservation call enumerates it again and gets the same element
                // instances the loop below has already modified.
                var endpointsToBeModified = endpoints.Where(x => x.Item2 == endpointPortToReserve.Key).Select(x => x.Item1);
                foreach (var endpoint in endpointsToBeModified)
                {
                    var endpointUri = new UriBuilder(endpoint.Address)
                    {
                        Scheme = endpointPort.RequireHttps ? "https" : "http"
                    };

                    endpoint.Address = endpointUri.Uri;
                    endpoint.BindingConfiguration = endpointPort.RequireHttps ? endpointPort.HttpsBindingConfiguration : endpointPort.HttpBindingConfiguration;
                }

                ReserveUrlsAndUpdateEndpoints(endpointPort.Port, sddl, endpointsToBeModified);
            }

            // Handle any other endpoints with the default rule
            var theRest = endpoints.Where(e => !endpointPortsToReserve.Keys.Contains(e.Item2)).Select(x => x.Item1);
            // Endpoints of other interface types keep their scheme and binding and are reserved on
            // svcPort, or on sdkPort when svcPort is null.
            ReserveUrlsAndUpdateEndpoints(svcPort, sddl, theRest);
        }

        private void ReserveUrlsAndUpdateEndpoints(ushort? port, string sddl, IEnumerable<ServiceEndpointElement> urls)
        {
            // When both ports are null, port.Value throws inside ReserveUrl, and the per-URL catch
            // prints the error.
            if (port == null)
            {
                port = sdkPort;
            }

            foreach (var url in urls)
            {
                log.TraceMsg("ReserveUrlsAndUpdateEndpoints: Processing {0} for port {1}", url, port);

                try
                {
                    var endpointUrl = ReserveUrl(port, sddl, url.Address);

                    if (endpointUrl != null)
                    {
                        // The element's address is replaced by the URL carrying the reserved port;
                        // a null result (net.pipe) keeps the existing address.
                        url.Address = endpointUrl;
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(Resources.SetUrlFailed(e.Message));
                }
            }
        }

        /// <summary>
        /// The reservation URL is built from the port and path only, so the configured host does
        /// not enter it. The returned URI keeps the original host, scheme and path with the port
        /// swapped. Any scheme other than http, https or net.pipe throws ArgumentException, which
        /// the callers catch and print.
        /// </summary>
        private Uri ReserveUrl(ushort? port, string sddl, Uri url)
        {
            if (url.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase) || url.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
            {
                using (var httpApi = new HttpApi())
                {
                    var serviceUrl = url.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)
                                         ? ComponentUrl.MakeSslUrl(port.Value, url.AbsolutePath)
                                         : ComponentUrl.MakeUrl(port.Value, url.AbsolutePath);
                    httpApi.ReserveUrl(serviceUrl, sddl);

                    return new UriBuilder(url) {Port = (int) port.Value}.Uri;
                }
            }

            if (url.Scheme.Equals("net.pipe", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            throw new ArgumentException("http or https or net.pipe url expected");
        }

        private void RegistryDeleteKeyTree(string schemaName)
        {
            // Deletes values under this machine-wide key and, recursively, under its subkeys; the
            // keys themselves stay in place. A failure to open the key is reported, and uninstall
            // continues.
            var componentKeyPath = "Software\\Obrotro\\XDservices\\" + schemaName;
            try
            {
                log.TraceMsg("Clearing registry values under {0}", componentKeyPath);

                using (var registry = new Win32Registry())
                using (var key = registry.LocalMachine.OpenSubkey(componentKeyPath, true))
                {
                    RegistryDeleteValues(key);
                }
            }
            catch (Exception e)
            {
                log.TraceMsg("Registry already cleared.");
                Console.Error.WriteLine(Resources.RegValueAccessFailed(componentKeyPath, e.Message));
            }
        }

        /// <summary>
        /// Depth-first: first the values of this key, then each subkey in turn. A value that cannot
        /// be deleted is reported and skipped.
        /// </summary>
        private void RegistryDeleteValues(IRegistryKey key)
        {
            foreach (var valueName in key.GetValueNames())
            {
                try
                {
                    log.TraceMsg("Deleting registry values '{0}'", valueName);
                    key.DeleteValue(valueName);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(Resources.RegValueAccessFailed(valueName, e.Message));
                }
            }

            foreach (var name in key.GetSubkeyNames())
            {
                using (var subkey = key.OpenSubkey(name, true))
                {
                    log.TraceMsg("Clearing registry values under '{0}'", name);
                    RegistryDeleteValues(subkey);
                    log.TraceMsg("Subkey cleared");
                }
            }
        }

        /// <summary>
        /// Proceed in alpha order with *LONGEST URLs FIRST*:
        /// + http://localhost:80/Obrotro/Orion/DBKeyDist/idmacrotypes/
        /// + http://localhost:80/Obrotro/Orion/DBKeyDist/
        /// + http://+:80/Obrotro/Orion/AdminSfSpc/
        /// + http://+:80/Obrotro/Orion/AdminSfSvc/csh_:system:csh/
        /// + http://localhost:80/Obrotro/Orion/Admin/
        /// The top level URL cannot be removed if any other URL starting with it exists, so the previous list
        /// should be partitioned as follows
        /// [ { http://localhost:80/Obrotro/Orion/DBKeyDist/idmacrotypes/}, { http://localhost:80/Obrotro/Orion/DBKeyDist/} ]
        /// [ { http://+:80/Obrotro/Orion/AdminSfSpc/}, { http://+:80/Obrotro/Orion/AdminSfSvc/csh_:system:csh/} ]
        /// [ { http://localhost:80/Obrotro/Orion/Admin/ } ]
        /// </summary>
        private void RemoveUrls()
        {
            // Works on URLs rebuilt from the configured endpoints plus the non-WCF endpoint URLs.
            log.TraceMsg("Getting service model...");

            List<ComponentUrl> urls = new List<ComponentUrl>();

            if (ServiceEndpoints != null)
            {
                log.TraceMsg("Getting reservations...");

                // An endpoint counts as SSL when its binding configuration is named ODataHttps.
                // Each group is sorted by URL length, shortest first, and the non-WCF group is
                // appended after the WCF group.
                urls = ServiceEndpoints.Select(endpoint => new ComponentUrl((ushort)endpoint.Address.Port, endpoint.Address.AbsolutePath, endpoint.BindingConfiguration.Equals("ODataHttps", StringComparison.OrdinalIgnoreCase))).OrderBy(x => x.IsSsl? x.SslUrl.Length : x.Url.Length).ToList();
            }

            var nonWcfEndpoints = NonWcfEndpointsToReserve();
            if (nonWcfEndpoints != null)
            {
                urls.AddRange(nonWcfEndpoints.Values.Select(endpoint => new ComponentUrl((ushort)endpoint.Port, Regex.Replace(endpoint.AbsolutePath, @"://localhost", @"://+", RegexOptions.IgnoreCase), endpoint.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))).OrderBy(x => x.IsSsl? x.SslUrl.Length : x.Url.Length).ToList());
            }

            urls.ForEach(x => log.TraceMsg("{0}", x.IsSsl ? x.SslUrl : x.Url));

            // Repeatedly takes the first remaining URL as a chain root and grows the chain with
            // URLs that extend its last member. It then removes the chain's reservations together
            // and continues with what is left.
            while (urls.Count > 0)
            {
                // Holds the list from before the filtering. The reassignments below create new
                // lists, so pending still contains every URL except the root taken next.
                var pending = urls;
                var root = new List<ComponentUrl> { urls[0] };
                urls.RemoveAt(0);

                while (urls.Count > 0)
                {
                    var candidate = root.Last();
                    // A non-SSL URL gets a trailing slash before the prefix test; SSL URL text is
                    // used as is.
                    var probe = candidate.IsSsl ? candidate.SslUrl : candidate.Url + "/";
                    // Reassigning the list drops every URL that does not extend the chain. Those
                    // URLs are removed with a later chain.
                    urls = urls.Where(x => (x.IsSsl ? x.SslUrl : x.Url).StartsWith(probe, StringComparison.OrdinalIgnoreCase)).ToList();
                    // Example: with remaining [B, C], where B extends root A and C does not, the
                    // chain becomes [A, B], and C returns through pending on the next outer pass.
                    if (urls.Count == 0)
                    {
                        break;
                    }

                    root.Add(urls[0]);
                    urls.RemoveAt(0);
                }

                try
                {
                    // A failed removal is printed and the loop still moves on, so one chain's
                    // failure does not stop the others.
                    RemoveUrlReservation(root);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(Resources.RemoveUrlsFailed(e.Message));
                }

                // Drops the chain's members, as the same instances, from the working list; the
                // other URLs keep their sorted order.
                urls = pending.Where(x => !root.Contains(x)).ToList();
            }
        }

        protected void DumpDatabaseSchema(string dataStore)
        {
            // Builds a creation script for the schemas in the loader assembly, passing the null
            // SID as the account, and prints it to the console.
            var provider = new SchemaProvider(serviceSchemaLoaderAssembly);
            string nullSid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.NullSid, null).Value;
            string script;
            provider.GetSchemas("ObrotroRalveVanDB", "serviceGroupName", ScriptTypes.Create.ToString(), true, nullSid, dataStore, string.Empty, false, out script);
            // Replacing CRLF with LF first, then LF with CRLF, makes mixed line endings uniformly
            // CRLF without producing doubled carriage returns.
            script = script.Replace("\r\n", "\n").Replace("\n", "\r\n");
            // The null SID's display text and its string form are replaced by fixed texts before
            // printing.
            script = script.Replace("NULL SID", "CONTROLLER\\NAME$");
            script = script.Replace(nullSid, "S-1-MACHINE-SID");
            Console.Write(script);
        }

        /// <summary>
        /// Describes how the endpoints of one interface type are reserved: the port, whether https
        /// is forced, and the binding configuration names used for each scheme.
        /// </summary>
        protected class EndpointPort
        {
            public EndpointPort(ushort port, bool requireHttps = false, string httpBindingConfiguration = null, string httpsBindingConfiguration = null)
            {
                Port = port;
                RequireHttps = requireHttps;
                // Null binding names fall back to the default WsHttp and WsHttps binding
                // configuration names.
                HttpBindingConfiguration = httpBindingConfiguration ?? "ServiceWsHttpBinding";
                HttpsBindingConfiguration = httpsBindingConfiguration ?? "ServiceWsHttpsBinding";
            }

            public ushort Port { get; private set; }

            public bool RequireHttps { get; private set; }

            public string HttpBindingConfiguration { get; private set; }

            public string HttpsBindingConfiguration { get; private set; }
        }
    }
}
