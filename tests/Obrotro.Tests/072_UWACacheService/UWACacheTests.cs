using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;
using Obrotro.Fenvavel.Protocol.Cbp;
using ShortcutEnumerator = Obrotro.Fenvavel.ShortcutDiscovery.ShortcutEnumerator;
using Obrotro.PackageInterface;
using Obrotro.Tests.Accessors;
using Xunit;

namespace Obrotro.Tests.Part072
{
    // The WCF calls stop at the service's caller check (Mono gives no caller identity), so the cache is built as
    // the service does after that check: CacheTool.BuildTheCache, in an AppDomain that reads the service's .config.
    [Collection("Registry")]
    public class UWACacheTests
    {
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string Details = Path.Combine(Bin, "Cache", "Details");
        private const string Notes = "Fabrikam.Notes_1.0.2.0_x64__m4vb1t0q3k2s8";
        private const string Paint = "Fabrikam.Paint_2.1.0.7_x64__m4vb1t0q3k2s8";

        // CacheTool is internal to the service.
        private static void Tool(string method, params object[] args) =>
            typeof(UWACacheService.UWACacheServiceImpl).Assembly.GetType("UWACacheService.CacheTool").GetMethod(method).Invoke(null, args);
        private static void CreateCache() => Tool("BuildTheCache", true);
        private static void UpdateCacheWithoutOverwrite() => Tool("BuildTheCache", false);

        private static void RunInService(CrossAppDomainDelegate call, string config)
        {
            var domain = AppDomain.CreateDomain("UWACacheService", null, new AppDomainSetup { ApplicationBase = Bin, ConfigurationFile = config });
            try { domain.DoCallBack(call); }
            finally { AppDomain.Unload(domain); }
        }

        // The package folders of the test data, and beside each folder its files under the names that the code
        // joins with backslashes ("<folder>\\AppxManifest.xml"), which Mono takes as part of a file name.
        private static string WindowsApps()
        {
            string data = Path.Combine(Bin, "072_UWACacheService", "WindowsApps");
            string apps = Path.Combine(Path.GetTempPath(), "WindowsApps_" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(data, "*", SearchOption.AllDirectories))
            {
                string name = file.Substring(data.Length + 1);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(apps, name)));
                File.Copy(file, Path.Combine(apps, name));
                File.Copy(file, Path.Combine(apps, name.Replace('/', '\\')));
            }
            return apps;
        }

        private static ObrotroUWAPackage Read(string fullName) =>
            JsonConvert.DeserializeObject<ObrotroUWAPackage>(File.ReadAllText(Path.Combine(Details, fullName + ".json")));

        // The service's own config, with one package on its block list (matched without regard to case).
        private static string BlockingConfig()
        {
            var config = XDocument.Load(Path.Combine(Bin, "UWACacheService.exe.config"));
            config.Root.Element("AppsToBlockSection").Element("AppsToBlock")
                .Add(new XElement("element", new XAttribute("AppName", "fabrikam.games_1.0.0.0_x64__m4vb1t0q3k2s8")));
            string configFile = Path.Combine(Path.GetTempPath(), "uwa072_" + Guid.NewGuid().ToString("N") + ".config");
            config.Save(configFile);
            return configFile;
        }

        [Fact]
        public void CacheHoldsTheAppsLessTheBlockedOneAndAnUpdateLeavesACachedPackageAlone()
        {
            string configFile = BlockingConfig();
            string apps = WindowsApps();
            Environment.SetEnvironmentVariable("WINDOWSAPPS", apps);
            try
            {
                // The framework package is left out too.
                RunInService(CreateCache, configFile);
                Assert.Equal(new[] { Notes + ".json", Paint + ".json" }, Directory.GetFiles(Details).Select(Path.GetFileName).OrderBy(f => f));
                var notes = Read(Notes);
                Assert.Equal("Fabrikam.Notes_m4vb1t0q3k2s8!App", notes.UserAppModelId);
                Assert.Equal("Notes.exe", notes.ModuleName);
                Assert.Equal("2.1.7.0", Read(Paint).windowsPkgVersion);

                notes.DisplayName = "kept";
                File.WriteAllText(Path.Combine(Details, Notes + ".json"), JsonConvert.SerializeObject(notes));
                RunInService(UpdateCacheWithoutOverwrite, configFile);
                Assert.Equal("kept", Read(Notes).DisplayName);
                RunInService(CreateCache, configFile);
                Assert.NotEqual("kept", Read(Notes).DisplayName);
            }
            finally
            {
                Environment.SetEnvironmentVariable("WINDOWSAPPS", null);
                File.Delete(configFile);
                Directory.Delete(apps, true);
                Tool("DeleteTheCache");
            }
        }

        // The cached JSON of a package that is no longer installed is deleted at the next build, so 084 no longer lists it.
        [Fact]
        public void AnUninstalledPackageLeavesTheCache()
        {
            string apps = WindowsApps();
            Environment.SetEnvironmentVariable("WINDOWSAPPS", apps);
            try
            {
                RunInService(CreateCache, Path.Combine(Bin, "UWACacheService.exe.config"));
                Directory.Delete(Path.Combine(apps, Notes), true);
                RunInService(UpdateCacheWithoutOverwrite, Path.Combine(Bin, "UWACacheService.exe.config"));
                Assert.Equal(new[] { "Fabrikam.Games_1.0.0.0_x64__m4vb1t0q3k2s8.json", Paint + ".json" },
                    Directory.GetFiles(Details).Select(Path.GetFileName).OrderBy(f => f));
            }
            finally
            {
                Environment.SetEnvironmentVariable("WINDOWSAPPS", null);
                Directory.Delete(apps, true);
                Tool("DeleteTheCache");
            }
        }

        // 084 reads the cache where the service is installed, %ProgramFiles(x86)%\Obrotro\UWACacheService (here a link to
        // the service's build output). Its start-menu listing takes the UWA apps only on the Windows 10 family, which Mono
        // is not, so the listing is called by name; IsShortcutPathValid is public.
        [Fact]
        public void TheBrokerAgentListsTheCachedAppsAsShortcutsToTheLauncher()
        {
            string programFiles = Path.Combine(Path.GetTempPath(), "pf86_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(programFiles, "Obrotro"));
            Process.Start("ln", "-s " + Bin + " " + Path.Combine(programFiles, "Obrotro", "UWACacheService")).WaitForExit();
            // The enumerator's type also reads the shell folders as it starts.
            var values = new PolicyValues().Set(@"Software\Microsoft\Windows\CurrentVersion", "ProgramFilesDir (x86)", programFiles)
                .Set(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders", "Common Desktop", programFiles);
            string configFile = BlockingConfig(), apps = WindowsApps();
            Environment.SetEnvironmentVariable("WINDOWSAPPS", apps);
            try
            {
                RunInService(CreateCache, configFile);
                var shortcuts = ((IEnumerable<StartMenuShortcut>)typeof(ShortcutEnumerator)
                    .GetMethod("DiscoverUWA", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null)).ToList();
                Assert.Equal(new[] { "UniversalApp Fabrikam.Notes_m4vb1t0q3k2s8!App ", "UniversalApp Fabrikam.Paint_m4vb1t0q3k2s8!Paint " },
                    shortcuts.Select(s => s.CommandLineArguments).OrderBy(a => a));
                Assert.All(shortcuts, s => Assert.Equal("UWALauncher.exe", s.CommandLineExecutable));
                Assert.True(ShortcutEnumerator.IsShortcutPathValid("Fabrikam.Notes_m4vb1t0q3k2s8!AppUWAHint"));
                Assert.False(ShortcutEnumerator.IsShortcutPathValid("Fabrikam.Games_m4vb1t0q3k2s8!AppUWAHint"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("WINDOWSAPPS", null);
                values.Dispose();
                File.Delete(configFile);
                Directory.Delete(apps, true);
                File.Delete(Path.Combine(programFiles, "Obrotro", "UWACacheService"));
                Directory.Delete(programFiles, true);
                Tool("DeleteTheCache");
            }
        }

        // A cached file that the service holds open while it rewrites it is skipped; the other cached apps are still read.
        [Fact]
        public void TheBrokerAgentSkipsACacheFileThatIsLocked()
        {
            string programFiles = Path.Combine(Path.GetTempPath(), "pf86_" + Guid.NewGuid().ToString("N"));
            string details = Path.Combine(programFiles, "Obrotro", "UWACacheService", "Cache", "Details");
            Directory.CreateDirectory(details);
            var values = new PolicyValues().Set(@"Software\Microsoft\Windows\CurrentVersion", "ProgramFilesDir (x86)", programFiles)
                .Set(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders", "Common Desktop", programFiles);
            foreach (string app in new[] { "Notes", "Paint" })
            {
                File.WriteAllText(Path.Combine(details, app + ".json"), JsonConvert.SerializeObject(
                    new ObrotroUWAPackage { ObrotroUWAVersion = "1", UserAppModelId = "Fabrikam." + app + "_m4vb1t0q3k2s8!App", DisplayName = app }));
            }
            try
            {
                using (new FileStream(Path.Combine(details, "Notes.json"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    var shortcuts = ((IEnumerable<StartMenuShortcut>)typeof(ShortcutEnumerator)
                        .GetMethod("DiscoverUWA", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null)).ToList();
                    Assert.Equal(new[] { "UniversalApp Fabrikam.Paint_m4vb1t0q3k2s8!App " }, shortcuts.Select(s => s.CommandLineArguments));
                    Assert.False(ShortcutEnumerator.IsShortcutPathValid("Fabrikam.Games_m4vb1t0q3k2s8!AppUWAHint"));
                }
            }
            finally
            {
                values.Dispose();
                Directory.Delete(programFiles, true);
            }
        }

        // The service's TCP endpoint and the stand-ins run beside it (the Broker where the Configuration Service's data
        // registers it, the FAS server at its Address) each listen on a port of their own.
        [Fact]
        public void TheServiceAndTheBrokerAndFasStandInsListenOnPortsOfTheirOwn()
        {
            string service = XDocument.Load(Path.Combine(Bin, "UWACacheService.exe.config")).Descendants("endpoint")
                .Select(e => (string)e.Attribute("address")).Single(a => a.StartsWith("net.tcp:"));
            string broker = XDocument.Load(Path.Combine(Bin, "configuration-service.xml")).Descendants("Service")
                .Single(e => (string)e.Attribute("type") == "Broker").Attribute("address").Value;
            string fas = XDocument.Load(Path.Combine(Bin, "FasServer.exe.config")).Descendants("add")
                .Single(e => (string)e.Attribute("key") == "Address").Attribute("value").Value;
            Assert.Equal(3, new[] { new Uri(service).Port, new Uri(broker).Port, new Uri("net.tcp://" + fas).Port }.Distinct().Count());
        }

        // The icons come from WPF imaging, which Mono lacks (see README); their writing is 015's CacheWorker.
        [Fact]
        public void AnIconIsWrittenOnceUnlessOverwriteIsForced()
        {
            var type = typeof(UWACacheGeneratorHelper.Enumerate).Assembly.GetType("UWACacheGeneratorHelper.CacheWorker");
            object worker = Activator.CreateInstance(type, true);
            var package = new ObrotroUWAPackage { UserAppModelId = "Fabrikam.Notes_m4vb1t0q3k2s8!App" };
            string ico = Path.Combine(Bin, "Cache", "Icons", package.UserAppModelId + ".ico");
            try
            {
                type.GetMethod("SaveAppxIconToCache").Invoke(worker, new object[] { package, new byte[] { 1 }, false });
                type.GetMethod("SaveAppxIconToCache").Invoke(worker, new object[] { package, new byte[] { 2 }, false });
                Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(ico));
                type.GetMethod("SaveAppxIconToCache").Invoke(worker, new object[] { package, new byte[] { 3 }, true });
                Assert.Equal(new byte[] { 3 }, File.ReadAllBytes(ico));
            }
            finally
            {
                Tool("DeleteTheCache");
            }
        }
    }
}
