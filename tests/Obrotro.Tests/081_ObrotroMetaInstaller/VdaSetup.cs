using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Obrotro.MetaInstaller;
using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.Vda.ComponentGroups;
using Obrotro.Tests.Accessors;
using Xunit;

namespace Obrotro.Tests.Part081
{
    [CollectionDefinition("VdaSetup", DisableParallelization = true)]
    public class VdaSetupCollection : ICollectionFixture<VdaSetup>
    {
    }

    /// <summary>
    /// The VDA setup's quiet run (/QUIET /NOREBOOT /DISABLEOSCHECK /NO_MEDIAFOUNDATION_ACK /INSTALLDIR, the VDA group)
    /// through the setup engine, against the media of the test data, with the MSI stand-in. The machine has .NET 4.8
    /// and the VC++ runtimes (installed from the media's Support folder first); the media carries the ICA
    /// configuration tool (027). Left out (/EXCLUDE): the broker agent, whose configuration tool is not in the tree,
    /// and the setup's own registration, which needs the setup program as the process's entry assembly.
    /// </summary>
    public sealed class VdaSetup : IDisposable
    {
        internal const string IcaWsUpgradeCode = "{C5CA087F-BA72-41A1-A469-E137ECB54D2E}";
        internal const string BrokerAgentUpgradeCode = "{BAF5CDCA-ED04-4FD6-B1CC-33BFEFAE3B5E}";
        internal static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        internal static readonly string Work = Path.Combine(Path.GetTempPath(), "vdasetup" + Guid.NewGuid().ToString("N"));
        internal static readonly string Media = Path.Combine(Work, "media");
        private readonly List<string> runtimes = new List<string>();
        private readonly PolicyValues keys = new PolicyValues().Keep(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");

        public VdaSetup()
        {
            Environment.SetEnvironmentVariable("PATH", Bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            keys.Set(@"Software\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", 528040);

            // The engine joins media paths with backslashes; under Mono each such path is one file name.
            string source = Path.Combine(Bin, "081_ObrotroMetaInstaller", "media");
            Directory.CreateDirectory(Media);
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                File.Copy(file, Path.Combine(Media, file.Substring(source.Length + 1).Replace('/', '\\')));
            }

            foreach (var runtime in Directory.GetFiles(Media, @"Support\VcRedist_2017\*.msi"))
            {
                Process.Start("msiexec", "/i \"" + runtime + "\"").WaitForExit();
                runtimes.Add(File.ReadAllLines(Path.ChangeExtension(runtime, ".idt")).First(line => line.StartsWith("ProductCode\t", StringComparison.Ordinal)).Substring(12));
            }

            // The ICA tool is looked for as "Virtual Desktop Components\IcaConfigurationTool/..." and started (Mono turns
            // the backslash into a separator) as "Virtual Desktop Components/IcaConfigurationTool/...".
            foreach (var tool in new[] { @"Virtual Desktop Components\IcaConfigurationTool", "Virtual Desktop Components/IcaConfigurationTool" })
            {
                Directory.CreateDirectory(Path.Combine(Media, tool));
                foreach (var file in new[] { "IcaConfigConsole.exe", "Unity.Abstractions.dll", "Unity.Container.dll", "System.Runtime.CompilerServices.Unsafe.dll" })
                {
                    File.Copy(Path.Combine(Bin, file), Path.Combine(Media, tool, file));
                }
            }
        }

        internal static string LogFile => Path.Combine(Work, @"Obrotro\RalveVan Installer\", "RalveVan Installation.log");

        public void Dispose()
        {
            runtimes.ForEach(product => Process.Start("msiexec", "/x " + product).WaitForExit());
            Directory.Delete(Work, true);
            keys.Dispose();
        }

        /// <summary>
        /// A test of this collection: at its end, the keys that the setup runs write in are put back as they were, and
        /// the runs' telemetry sessions are deleted.
        /// </summary>
        public abstract class Test : IDisposable
        {
            private readonly PolicyValues keys = new PolicyValues().Keep(@"Software\Obrotro", RegSettings.MetaInstallerRegistryKey,
                @"Software\Obrotro\VersionRepository", @"Software\Obrotro\Obrotro Virtual Desktop Agent", PolicyValues.FirewallService);
            private readonly NewFolders telemetry = new NewFolders(DefaultContext.TelemetryRoot);

            public void Dispose()
            {
                keys.Dispose();
                telemetry.Dispose();
            }
        }

        internal static InstallResult Run(InstallMode mode, bool telemetry = false)
        {
            InstallationEnvironment.UserPrefs = new UserPreferences
            {
                UIMode = InstallUIMode.Quiet,
                NoReboot = true,
                DisableOSCheck = true,
                UserOverridenMediaFeature = true,
                LogPath = Work,
                InstallDirectory = Path.Combine(Work, "Program Files")
            };
            InstallationEnvironment.UserPrefs.ExcludeComponentsList.Add("ComponentBrokerAgent");
            InstallationEnvironment.UserPrefs.ExcludeComponentsList.Add("Obrotro Virtual Desktop Agent");
            InstallationEnvironment.InstallationMode = mode;
            var manager = new InstallationManager(ProductName.Vda);
            InstallationEnvironment.Manager = manager;
            manager.ReadUserPreferencesAndInitLog("RalveVanSetup");
            InstallationEnvironment.CDRoot = Media;
            if (telemetry)
            {
                Session.Controller.StartSession();
            }

            // As the setup program does: the session is closed with the result, which starts the uploader.
            InstallResult result = manager.DoAction(new List<IInstallableComponentGroup> { new XdsComponentGroup(manager) });
            Session.Controller.Close(result);
            return result;
        }
    }
}
