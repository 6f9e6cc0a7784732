using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;
using Obrotro.PackageInterface;
using Xunit;

namespace Obrotro.Tests.Part072
{
    // The WCF calls stop at the service's caller check (Mono gives no caller identity), so the cache is built as
    // the service does after that check: CacheTool.BuildTheCache, in an AppDomain that reads the service's .config.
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
        internal static string WindowsApps()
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

        [Fact]
        public void CacheHoldsTheAppsLessTheBlockedOneAndAnUpdateLeavesACachedPackageAlone()
        {
            // The service's own config, with one package on its block list (matched without regard to case).
            var config = XDocument.Load(Path.Combine(Bin, "UWACacheService.exe.config"));
            config.Root.Element("AppsToBlockSection").Element("AppsToBlock")
                .Add(new XElement("element", new XAttribute("AppName", "fabrikam.games_1.0.0.0_x64__m4vb1t0q3k2s8")));
            string configFile = Path.Combine(Path.GetTempPath(), "uwa072_" + Guid.NewGuid().ToString("N") + ".config");
            config.Save(configFile);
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
    }
}
