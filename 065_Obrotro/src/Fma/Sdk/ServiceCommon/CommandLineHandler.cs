/*
 * Installs, uninstalls, shows or upgrades a Windows service's settings from the command line,
 * editing its config file, HTTP URL reservations, firewall ports, registry keys and the service
 * itself. ProcessCommandLine loads the current settings from the config file, then parses the
 * options on top of them, validates the combination, and hands off to ProcessOptions.
 * ProcessOptions either prints help or settings, or, after an administrator check, runs the
 * install or uninstall sequence. The protected ConfigFile, loaded by LoadSettings, is shared by
 * every later step, so LoadSettings must run before anything that reads or saves settings.
 * Subclasses can override most steps, and the SvcPort option only appears when the service exposes
 * a peer key distribution contract.
 */
using Obrotro.Fma.Sdk.Utilities;
using Config = Obrotro.Fma.Sdk.Utilities.Config;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.ServiceModel.Configuration;

namespace Obrotro.Fma.Sdk.ServiceCommon
{
    public class CommandLineHandler
    {
        /// <summary>
        /// Format string for the URL reservation SDDL; SddlForUrlReservations fills the placeholder
        /// with the service SID.
        /// </summary>
        protected const string UrlAccessFormat = "D:(A;;GX;;;{0})";

        private const string LogFileNameSetting = "LogFileName";

        public CommandLineHandler(IServiceInfo serviceInfo)
        {
            this.ServiceInfo = serviceInfo;
            this.ExePath = Assembly.GetEntryAssembly().Location;
        }

        public IServiceInfo ServiceInfo { get; set; }

        public Utilities.CommandLineOptions Options { get; set; }

        public bool InstallSettings { get; set; }
        public bool ShowSettings { get; set; }
        public bool Upgrade { get; set; }
        public int SdkPort { get; set; }
        public int SvcPort { get; set; }
        public bool ConfigureFirewall { get; set; }
        public string LogFileName { get; set; }
        public bool Help { get; set; }
        public bool Quiet { get; set; }
        public string[] RemainingArguments { get; set; }
        public string ExePath { get; set; }
        public bool Debug { get; set; }

        protected ConfigFile ConfigFile { get; set; }

        /// <summary>
        /// Sets InstallSettings to true first, so a run without Uninstall means install. Each
        /// option's callback only sets a property here; the properties are acted on later in
        /// ProcessOptions. Port options parse as ushort, so values above 65535 are rejected by the
        /// parser.
        /// </summary>
        public virtual void InitializeOptions()
        {
            var options = this.Options;
            this.InstallSettings = true;
            options.UsageHeader = Resource.PIPCUsageTextHeader(this.ServiceInfo.ServiceDisplayName);
            options.UsageOptionsHeader = null;
            options.Add("?|Help", () => this.Help = true, Resource.PIPCUsageTextHelp)
                .Add("Show", () => this.ShowSettings = true, Resource.PIPCUsageTextShow)
                .Add("Logfile", "file", (string file) => this.LogFileName = file, Resource.PIPCUsageTextLogfile)
                .Add("ConfigureFirewall", () => this.ConfigureFirewall = true, Resource.PIPCUsageTextFirewall)
                .Add("SdkPort", "port", (ushort port) => this.SdkPort = port, Resource.PIPCUsageTextSdkPort)
                .Add("Debug", () => this.Debug = true)
                .Add("Uninstall", () => this.InstallSettings = false, Resource.PIPCUsageTextUninstall)
                .Add("Upgrade", () => this.Upgrade = true, Resource.PIPCUsageTextUpgrade)
                .Add("Quiet", () => this.Quiet = true, Resource.PIPCUsageTextQuiet);

            if (this.SvcPortOptionNeeded())
            {
                options.Add("SvcPort", "port", (ushort port) => this.SvcPort = port, Resource.PIPCUsageTextSvcPort);
            }
        }

        /// <summary>
        /// Rejects Uninstall together with Upgrade or Show, and Show together with Upgrade. Help is
        /// not checked here, because ProcessOptions handles it before everything else.
        /// </summary>
        public virtual void ValidateOptions()
        {
            if ((!this.InstallSettings && this.Upgrade)
                || (!this.InstallSettings && this.ShowSettings)
                || (this.ShowSettings && this.Upgrade))
            {
                throw new ArgumentException(Resource.PIPCInvalidArgumentCombination);
            }
        }

        /// <summary>
        /// Creates the ConfigFile on first use from the executable path. A missing log file setting
        /// gives whatever GetAppSetting returns. Ports fall back to 80 when no matching endpoint is
        /// found.
        /// </summary>
        public virtual void LoadSettings()
        {
            if (this.ConfigFile == null)
            {
                this.ConfigFile = new ConfigFile(this.ExePath);
            }
            this.LogFileName = this.ConfigFile.GetAppSetting(CommandLineHandler.LogFileNameSetting);
            this.SdkPort = this.GetEndpointPort("SDK") ?? 80;
            if (this.SvcPortOptionNeeded())
            {
                this.SvcPort = this.GetEndpointPort(null, this.SvcPortEndpointSelector()) ?? 80;
            }
        }

        public virtual void SaveSettings()
        {
            var exeDir = Path.GetDirectoryName(this.ExePath);
            // A relative log file name is resolved against the executable's folder, for example
            // "logs\svc.log" with the exe in C:\App becomes C:\App\logs\svc.log. Path.Combine
            // keeps an absolute name as it is.
            if (!string.IsNullOrEmpty(this.LogFileName) && exeDir != null)
            {
                this.LogFileName = Path.GetFullPath(Path.Combine(exeDir, this.LogFileName));
            }

            // Only changes the in-memory config; ProcessOptions calls ConfigFile.Save afterwards
            // to write it.
            this.ConfigFile.SetAppSetting(CommandLineHandler.LogFileNameSetting, this.LogFileName);
            this.SetEndpointPort(this.SdkPort, "SDK");
            if (this.SvcPortOptionNeeded())
            {
                this.SetEndpointPort(this.SvcPort, null, this.SvcPortEndpointSelector());
            }
        }

        public virtual void DisplaySettings()
        {
            Console.WriteLine(Resource.PIPCLogFile(this.LogFileName));
            Console.WriteLine(Resource.PIPCSDKPort(this.SdkPort));
            if (this.SvcPortOptionNeeded())
            {
                Console.WriteLine(Resource.PIPCSvcPort(this.SvcPort));
            }
        }

        /// <summary>
        /// Runs after the config file is saved, so the URLs and ports come from the final endpoint
        /// addresses.
        /// </summary>
        public virtual void PerformInstall()
        {
            // Reserve the urls first. If this fails then there is nothing in place, which means the operation is atomic.
            // Enable access to the reservations
            ReserveUrls(UrlsToReserve(), SddlForUrlReservations());

            if (this.ConfigureFirewall)
            {
                var portsToOpen = this.FirewallPortsToOpen();
                try
                {
                    Log.TraceMsg("Opening firewall ports: {0}", string.Join(",", portsToOpen.Select(p => p.ToString(CultureInfo.InvariantCulture))));
                    Config.Firewall.SetPortExclusions(this.ServiceInfo.FirewallExclusionName, portsToOpen);
                }
                catch (PlatformNotSupportedException ex)
                {
                    Log.TraceMsg("Failed to open firewall ports: {0}", ex.Message);
                    Console.Error.WriteLine(Resource.PIPCFailedToOpenFirewallPorts);
                    // When port-specific exclusions are not supported, it falls back to an
                    // exclusion for the calling executable, so the service stays reachable.
                    Config.Firewall.AddExclusionForCallingExecutable();
                }
            }
        }

        public virtual string SddlForUrlReservations()
        {
            var serviceSid = WindowsServiceHelper.ComputeSid(this.ServiceInfo.WindowsServiceName);
            return string.Format(
                CultureInfo.InvariantCulture,
                CommandLineHandler.UrlAccessFormat,
                serviceSid);
        }

        public virtual IEnumerable<Uri> UrlsToReserve()
        {
            return this.ConfigFile.AllHttpBasedEndpoints().Select(e => e.Address);
        }

        /// <summary>
        /// Takes one port per HTTP-based endpoint, with duplicates merged by the set. When the port
        /// is -1 the scheme decides: "https" gives 443 and anything else gives 80.
        /// </summary>
        public virtual HashSet<ushort> FirewallPortsToOpen()
        {
            return new HashSet<ushort>(this.ConfigFile
                .AllHttpBasedEndpoints()
                .Select(e => e.Address.Port != -1 ? (ushort)e.Address.Port : (e.Address.Scheme.Equals("https", StringComparison.Ordinal) ? (ushort)443 : (ushort)80)));
        }

        /// <summary>
        /// Config-side removals come first and each catches and reports its own errors. That way a
        /// firewall or registry failure does not stop the config file and its backup from being
        /// deleted.
        /// </summary>
        public virtual void PerformUninstall()
        {
            this.RemoveFirewallExclusions();
            this.RemoveUrls();
            this.RemoveRegistryKeys();
            File.Delete(this.ConfigFile.Path);
            this.ConfigFile.RemoveBackup();
        }

        /// <summary>
        /// Settings are loaded before parsing so that options given on the command line override
        /// the values read from the config file. Any exception, including validation errors, is
        /// written with its inner exception chain, and the method returns -1 instead of throwing.
        /// </summary>
        public virtual int ProcessCommandLine(string[] args)
        {
            try
            {
                this.LoadSettings();

                this.Options = new Utilities.CommandLineOptions();
                this.InitializeOptions();
                this.RemainingArguments = this.Options.Parse(args);

                this.WaitForDebugger();

                this.ValidateOptions();

                return this.ProcessOptions();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(Resource.PIPCErrorOccurred(ex.Message));
                while (ex.InnerException != null)
                {
                    Console.Error.WriteLine(Resource.PIPCErrorDetails(ex.InnerException.Message));
                    ex = ex.InnerException;
                }
                return -1;
            }
        }

        public virtual void DisplayUsage()
        {
            Console.WriteLine(this.Options.UsageText());
        }

        /// <summary>
        /// Returns the port of the first endpoint matched by endpoint type and optional selector,
        /// or null when none match.
        /// </summary>
        public int? GetEndpointPort(string endpointType, Func<ServiceEndpointElement, bool> selector = null)
        {
            var element = this.ConfigFile
                .SelectEndpoints(
                    this.ServiceInfo.Endpoints,
                    endpointType,
                    selector)
                .FirstOrDefault();
            if (element != null)
            {
                return element.Address.Port;
            }
            return null;
        }

        /// <summary>
        /// Updates every matched endpoint, skipping those already on the requested port.
        /// </summary>
        public void SetEndpointPort(int port, string endpointType, Func<ServiceEndpointElement, bool> selector = null)
        {
            foreach (var element in this.ConfigFile
                .SelectEndpoints(
                    this.ServiceInfo.Endpoints,
                    endpointType,
                    selector)
                .Where(e => e.Address.Port != port))
            {
                // Address is immutable, we need to create a new copy.
                element.Address = new UriBuilder(element.Address) { Port = port }.Uri;
            }
        }

        /// <summary>
        /// The outer catch swallows every failure after reporting it with its inner messages, so
        /// uninstall goes on to the next step.
        /// </summary>
        protected virtual void RemoveFirewallExclusions()
        {
            try
            {
                try
                {
                    Config.Firewall.RemovePortExclusions(this.ServiceInfo.FirewallExclusionName);
                }
                catch (PlatformNotSupportedException ex)
                {
                    Log.TraceMsg("Unable to remove port specific exclusions: {0}", ex.Message);
                    Config.Firewall.RemoveExclusionForCallingExecutable();
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(Resource.PIPCFailedToRemoveFirewall(ex.Message));
                while (ex.InnerException != null)
                {
                    Console.Error.WriteLine(Resource.PIPCErrorDetails(ex.InnerException.Message));
                    ex = ex.InnerException;
                }
            }
        }

        /// <summary>
        /// Failures are reported but not rethrown, so uninstall continues.
        /// </summary>
        protected virtual void RemoveUrls()
        {
            try
            {
                CommandLineHandler.RemoveUrls(
                    this.ConfigFile
                        .AllHttpBasedEndpoints()
                        .Select(e => e.Address));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(Resource.PIPCRemoveUrlsFailed(ex.Message));
            }
        }

        /// <summary>
        /// Deletes the service's registry tree without failing if it is missing. The parents are
        /// then checked from the deeper one outward, so removing the inner parent can leave the
        /// outer one empty and removable too. A parent is only considered when the service key lies
        /// beneath it.
        /// </summary>
        protected virtual void RemoveRegistryKeys()
        {
            var keyName = this.ServiceInfo.RootOfRegistryConfiguration;

            try
            {
                CommandLineHandler.RegistryDeleteKeyTree(keyName);

                // Remove empty parents
                foreach (var nestedRootOfConfigKeyFilterParent in new[] { @"Software\Obrotro\XDservices", @"Software\Obrotro" })
                {
                    if (keyName.StartsWith(nestedRootOfConfigKeyFilterParent, StringComparison.OrdinalIgnoreCase))
                    {
                        CommandLineHandler.RegistryDeleteKeyTreeIfEmpty(nestedRootOfConfigKeyFilterParent);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(Resource.PIPCRegValueAccessFailed(keyName, ex.Message));
            }
        }

        /// <summary>
        /// Help and Show return before the administrator check, so they work for any user. The
        /// domain check only prints warnings. Install order matters: seed the config, upgrade it,
        /// write settings, save, then reserve URLs and open ports, and restart last so the service
        /// starts with the new config.
        /// </summary>
        protected virtual int ProcessOptions()
        {
            if (this.Help)
            {
                this.DisplayUsage();
                return 0;
            }

            if (this.ShowSettings)
            {
                this.DisplaySettings();
                return 0;
            }

            if (!this.VerifyLocalAdministratorRights())
            {
                throw new InvalidOperationException(Resource.PIPCUserNotLocalAdmin);
            }

            this.VerifyDomainMembership();

            if (this.InstallSettings)
            {
                // The config file is replaced by a fresh copy only when the loaded one defines
                // no services.
                if (!this.ConfigFile.AllServices().Any())
                {
                    this.CreateInitialConfigFile();

                    // We need to refresh the in memory copy of the config file, otherwise we will lose any settings that the users may have changed.
                    this.ConfigFile.RefreshConfiguration();
                }

                // The backup is taken before merging; PerformUninstall later removes it.
                if (this.Upgrade)
                {
                    this.ConfigFile.CreateBackup();
                    this.UpgradeConfigFileContents();

                    // We need to refresh the in memory copy of the config file, otherwise we will lose any upgraded settings.
                    this.ConfigFile.RefreshConfiguration();

                    // Upgrading might move settings around or add new ones so we need to reload them.
                    this.LoadSettings();
                }

                this.SaveSettings();
                this.ConfigFile.Save();
                this.PerformInstall();
                this.RestartService();
            }
            else
            {
                this.StopService();
                this.PerformUninstall();
            }

            this.WriteStatusMessage(Resource.PIPCCommandSuccessful);
            return 0;
        }

        /// <summary>
        /// Returns false when no identity is available.
        /// </summary>
        protected virtual bool VerifyLocalAdministratorRights()
        {
            var identity = WindowsIdentity.GetCurrent();
            var principal = (identity == null) ? null : new WindowsPrincipal(identity);
            return principal != null && principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Either exception is turned into a warning and false. Other exceptions propagate.
        /// </summary>
        protected virtual bool VerifyDomainMembership()
        {
            try
            {
                System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain();
                return true;
            }
            catch (System.DirectoryServices.ActiveDirectory.ActiveDirectoryObjectNotFoundException)
            {
                Console.WriteLine(Resource.PIPCMachineIsNotDomainJoinedWarning);
            }
            catch (System.Security.Authentication.AuthenticationException)
            {
                Console.WriteLine(Resource.PIPCFailedToAuthenicateWarning);
            }

            return false;
        }

        /// <summary>
        /// On upgrade, each previous exe name gets ".exe" if it lacks it, then two candidates are
        /// tried in the exe folder. For example "OldSvc" gives "OldSvc.exe.config" and then
        /// "OldSvc.config". The first one that exists is used; otherwise the reference config is
        /// copied. The target is overwritten.
        /// </summary>
        protected virtual void CreateInitialConfigFile()
        {
            var exeDir = Path.GetDirectoryName(this.ExePath);

            // Find the existing file we want to copy, if we are performing an upgrade, then look for the old file, otherwise use the reference config.
            var source = (this.Upgrade
                          && this.ServiceInfo.PreviousExeNames != null
                          && exeDir != null
                              ? this.ServiceInfo.PreviousExeNames
                                  .Select(n => n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? n : n + ".exe")
                                  .SelectMany(n => new[] { Path.ChangeExtension(n, ".exe.config"), Path.ChangeExtension(n, ".config") })
                                  .Select(n => Path.Combine(exeDir, n))
                                  .FirstOrDefault(File.Exists)
                              : null)
                         ?? this.ConfigFile.ReferenceConfigPath;
            File.Copy(source, this.ConfigFile.Path, true);
        }

        protected virtual void UpgradeConfigFileContents()
        {
            this.ConfigFile.MergeOldWithNew();
        }

        /// <summary>
        /// Picks contract type names whose endpoint type is in the list and whose full name ends
        /// with ".IPeerKeyDistributionApi". An empty result hides the SvcPort option everywhere.
        /// </summary>
        protected virtual IEnumerable<string> SvcPortContractsTypeNames()
        {
            var endpointTypes = new[]
            {
                "InterService", "FeatureChecks", "EnvironmentTest", "Command", "Peer",
            };
            return this.ServiceInfo.Endpoints
                .Where(kvp => endpointTypes.Contains(kvp.Value, StringComparer.Ordinal))
                .Select(kvp => kvp.Key.FullName)
                .Where(n => n.EndsWith(".IPeerKeyDistributionApi", StringComparison.Ordinal));
        }

        protected bool SvcPortOptionNeeded()
        {
            return this.SvcPortContractsTypeNames().Any();
        }

        /// <summary>
        /// Endpoint elements are matched by their Contract string against the collected type names.
        /// </summary>
        protected virtual Func<ServiceEndpointElement, bool> SvcPortEndpointSelector()
        {
            var contractNames = new HashSet<string>(this.SvcPortContractsTypeNames());
            return e => contractNames.Contains(e.Contract);
        }

        /// <summary>
        /// Blocks, polling every 100 ms with no timeout, until a debugger attaches, then breaks
        /// into it. It runs after parsing, because only then is Debug known.
        /// </summary>
        protected virtual void WaitForDebugger()
        {
            if (this.Debug)
            {
                while (!System.Diagnostics.Debugger.IsAttached)
                {
                    System.Threading.Thread.Sleep(100);
                }
                System.Diagnostics.Debugger.Break();
            }
        }

        /// <summary>
        /// Suppressed by Quiet; error output is not affected.
        /// </summary>
        protected void WriteStatusMessage(string message)
        {
            if (!this.Quiet)
            {
                Console.WriteLine(message);
            }
        }

        protected void StopService()
        {
            WindowsServiceHelper.StopStartService(this.ServiceInfo.WindowsServiceName, this.ServiceInfo.ServiceDisplayName, false, this.WriteStatusMessage);
        }

        protected void RestartService()
        {
            WindowsServiceHelper.StopStartService(this.ServiceInfo.WindowsServiceName, this.ServiceInfo.ServiceDisplayName, true, this.WriteStatusMessage);
        }

        protected static void RegistryDeleteKeyTree(string keyName)
        {
            Log.TraceMsg(@"Removing HKLM\{0} and everything below", keyName);
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(keyName, false);
        }

        /// <summary>
        /// A missing key counts as not empty, so nothing is deleted.
        /// </summary>
        protected static void RegistryDeleteKeyTreeIfEmpty(string keyName)
        {
            bool isEmpty;
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyName))
            {
                isEmpty = key != null && key.SubKeyCount == 0 && key.ValueCount == 0;
            }
            if (isEmpty)
            {
                Log.TraceMsg(@"Removing HKLM\{0} now it is empty", keyName);
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKey(keyName);
            }
        }

        protected static void ReserveUrls(IEnumerable<Uri> urls, string sddl)
        {
            using (var api = new Config.HttpApi())
            {
                var required = urls
                    .Select(x => new UriBuilder(x) { Host = "+" })
                    .ToList();
                var requiredUrls = new HashSet<string>(required.Select(x => x.ToString()));
                var requiredPaths = new HashSet<string>(required.Select(x => x.Path));

                foreach (
                    var existing in
                        api.GetUrlReservations.Select(x => new { Url = x.Key, Sddl = x.Value }))
                {
                    if (requiredUrls.Contains(existing.Url) && existing.Sddl.Equals(sddl, StringComparison.Ordinal))
                    {
                        Log.TraceMsg("Reservation unchanged: {0}", existing.Url);
                        // URL and SDDL are correct
                        requiredUrls.Remove(existing.Url);
                    }
                    else if (requiredPaths.Contains(new Uri(existing.Url).AbsolutePath))
                    {
                        // URL root matches but SDDL is different
                        Log.TraceMsg("Reservation has changed: {0}", existing.Url);
                        api.RemoveUrlReservation(existing.Url, existing.Sddl);
                    }
                }

                requiredUrls.ToList().ForEach(url => api.ReserveUrl(url, sddl));
            }
        }

        /// <summary>
        /// Removes every reservation whose path is at or below an endpoint path. For example, the
        /// required "/svc/" matches an existing "/svc/sub/" (checked as "/svc/sub//"), but not
        /// "/svc2/" (checked as "/svc2//").
        /// </summary>
        protected static void RemoveUrls(IEnumerable<Uri> urls)
        {
            using (var api = new Config.HttpApi())
            {
                // Get paths ending with "/", it is a slight performance loss but avoids the chance of false positive matches
                var required = urls
                    .Select(x => x.AbsolutePath)
                    .Select(x => x.EndsWith("/", StringComparison.Ordinal) ? x : x + "/")
                    .ToList();
                required.ForEach(x => Log.TraceMsg("RemoveUrls checking path: {0}", x));

                foreach (
                    var existing in
                        api.GetUrlReservations.Select(x => new { Url = x.Key, Sddl = x.Value }))
                {
                    var currentPath = new Uri(existing.Url).AbsolutePath + "/";
                    if (required.Any(p => currentPath.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                    {
                        Log.TraceMsg("Removing reservation: {0}", existing.Url);
                        api.RemoveUrlReservation(existing.Url, existing.Sddl);
                    }
                }
            }
        }
    }
}
