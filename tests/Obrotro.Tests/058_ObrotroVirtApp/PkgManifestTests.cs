/*
 * Checks the App-V package readers. PkgManifest reads an .appv archive written by AppvPackage,
 * XmlParser reads a manifest entry or edited manifest text, the static path conversion is tested,
 * and the deployment and user configuration readers are tested. Sample files come from the
 * 058_ObrotroVirtApp folder beside the test assembly. The generated package is written to the temp
 * folder under fresh ids and deleted afterwards.
 */
namespace Obrotro.Tests.Part058
{
    using System;
    using System.IO;
    using System.Linq;
    using Obrotro.VirtApp.Studio.PowerShellManager;
    using Xunit;

    public class PkgManifestTests
    {
        private static string Data(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "058_ObrotroVirtApp", name);

        /// <summary>The manifest of an .appv package gives its ids, applications, shortcuts and file type associations.</summary>
        [Fact]
        public void ReadsThePackageManifest()
        {
            // Fresh ids on each run prove that the manifest's ids come from what AppvPackage
            // wrote, not from fixed data.
            Guid packageId = Guid.NewGuid(), versionId = Guid.NewGuid();
            string appv = AppvPackage.Write(Path.Combine(Path.GetTempPath(), packageId + ".appv"), packageId, versionId);
            try
            {
                var manifest = new PkgManifest(appv);
                Assert.Equal(packageId.ToString(), manifest.PackageGuid);
                Assert.Equal(versionId.ToString(), manifest.PackageVersionGuid);
                // GetApplications is keyed by the application's App-V path and gives its name.
                Assert.Equal("Notes", manifest.GetApplications()[@"[{AppVPackageRoot}]\notes.exe"]);
                var shortcut = manifest.GetShortcuts().Single();
                Assert.Equal(new[] { @"[{Common Programs}]\Notes.lnk", "/new" }, new[] { shortcut.File, shortcut.Arguments });

                // The archive is opened again with SharpZipLib, so the file type associations are
                // read straight from its AppxManifest.xml entry through XmlParser.
                using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(appv))
                using (var stream = zip.GetInputStream(zip.GetEntry("AppxManifest.xml")))
                {
                    var ftas = new XmlParser(stream, AppVXmlType.AppVManifest).GetFileTypeAssociation()[@"[{AppVPackageRoot}]\notes.exe"];
                    // Each association is flattened to extension, name and MIME type; the two
                    // extensions share one name and type and are expected in this order.
                    Assert.Equal(new[] { ".note:Note:text/x-note", ".nte:Note:text/x-note" }, ftas.Select(f => f.Extension + ":" + f.Name + ":" + f.MimeType));
                }
            }
            finally
            {
                File.Delete(appv);
            }
        }

        /// <summary>An application whose TargetInPackage is not "true" or "false" is still listed, its target taken as outside the package.</summary>
        [Fact]
        public void ListsAnApplicationWhoseTargetInPackageIsADigit()
        {
            // The sample manifest is edited in memory, adding TargetInPackage="1" after each
            // Origin="User", so the data file itself stays unchanged.
            string manifest = File.ReadAllText(Data("AppxManifest.xml")).Replace("Origin=\"User\"", "Origin=\"User\" TargetInPackage=\"1\"");
            using (var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(manifest)))
            {
                var application = new XmlParser(stream, AppVXmlType.AppVManifest).GetApplications2().Single();
                Assert.Equal("Notes", application.Name);
                Assert.False(application.TargetInPackage);
            }
        }

        /// <summary>An App-V path maps onto the local folder of its token, else under the package's root.</summary>
        [Fact]
        public void ConvertsAppVPaths()
        {
            // With false the token becomes the local special folder; with true it becomes a path
            // under Root\Vfs named after the token.
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\App\a.exe", XmlParser.ConvertToWindowsPath(@"[{ProgramFilesX86}]\App\a.exe", false));
            Assert.Equal(@"Root\Vfs\ProgramFilesX86\App\a.exe", XmlParser.ConvertToWindowsPath(@"[{ProgramFilesX86}]\App\a.exe", true));
            // The package-root token maps to Root itself, with no Vfs folder.
            Assert.Equal(@"Root\bin\notes.exe", XmlParser.ConvertToWindowsPath(@"[{AppVPackageRoot}]\bin\notes.exe", true));
            // A path with no App-V token gives null.
            Assert.Null(XmlParser.ConvertToWindowsPath(@"C:\notes.exe", true));
        }

        /// <summary>A package without AppxManifest.xml is refused.</summary>
        [Fact]
        public void RefusesAFileThatIsNoPackage()
        {
            // UserConfig.xml holds no AppxManifest.xml, so construction must throw; any exception
            // type passes.
            Assert.ThrowsAny<Exception>(() => new PkgManifest(Data("UserConfig.xml")));
        }

        /// <summary>The deployment and user configurations give the enabled and disabled applications.</summary>
        [Fact]
        public void ReadsTheDynamicConfigurations()
        {
            using (var stream = File.OpenRead(Data("DeploymentConfig.xml")))
            {
                var config = new PkgDeploymentConfig(stream);
                Assert.Equal(new[] { @"[{AppVPackageRoot}]\notes.exe" }, config.GetEnabledAppIds());
                Assert.Equal(new[] { @"[{AppVPackageRoot}]\setup.exe" }, config.GetDisabledAppIds());
            }
            using (var stream = File.OpenRead(Data("UserConfig.xml")))
            {
                // The same notes.exe is enabled in the deployment file but disabled in the user
                // file.
                var config = new PkgUserConfig(stream, "Users");
                Assert.Equal(new[] { @"[{AppVPackageRoot}]\viewer.exe" }, config.GetEnabledAppIds());
                Assert.Equal(new[] { @"[{AppVPackageRoot}]\notes.exe" }, config.GetDisabledAppIds());
            }
            using (var stream = File.OpenRead(Data("UserConfig.xml")))
            {
                // A fresh stream is needed because the earlier one is disposed; a user
                // configuration fed to the deployment reader must throw
                // InvalidConfigFileException.
                Assert.Throws<InvalidConfigFileException>(() => new PkgDeploymentConfig(stream));
            }
        }
    }
}
