/*
 * These tests run the AppDiskTestTool in-process and read the HTML report it writes, with one test
 * running it as a separate process. Each test gets a fresh folder as its working directory and
 * USERPROFILE set to the relative "profile", so the report lands at profile\Desktop\AppDisk-1.html
 * inside that folder; Dispose restores both and deletes the folder. A test lays a sample app disk
 * and its layer-definition listings, sets up system files or registry values, runs the tool, and
 * checks the report's rows or the console output.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Obrotro.Tests.Accessors;
using Obrotro.Tests.Part032;
using Xunit;

namespace Obrotro.Tests.Part080
{
    /// <summary>
    /// The tool checks "C:" + each file's path and writes %USERPROFILE%\Desktop\AppDisk-N.html;
    /// under Mono these are file names in the working directory, which each test sets.
    /// </summary>
    [Collection("AppDisk programs")]
    public class AppDiskTestToolTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so these hold the process's original
        /// directory and profile for Dispose to restore.
        /// </summary>
        readonly string cwd = Directory.GetCurrentDirectory();
        readonly string profile = Environment.GetEnvironmentVariable("USERPROFILE");
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder.
        /// </summary>
        readonly string dir = AppDiskSample.NewDir();

        public AppDiskTestToolTests()
        {
            Directory.SetCurrentDirectory(dir);
            Environment.SetEnvironmentVariable("USERPROFILE", "profile");
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(cwd);
            Environment.SetEnvironmentVariable("USERPROFILE", profile);
            NewFolders.Delete(dir);
        }

        /// <summary>
        /// The entry point takes one string[] parameter, so args is wrapped in an object[]; passing
        /// args directly would spread its strings over several parameters.
        /// </summary>
        static string Run(params string[] args)
        {
            typeof(AppDiskTestTool.RegHive).Assembly.EntryPoint.Invoke(null, new object[] { args });
            return File.ReadAllText(@"profile\Desktop\AppDisk-1.html");
        }

        /// <summary>
        /// Each listing becomes an empty file named under layerLocation; the folder is created
        /// first so the writes have a parent.
        /// </summary>
        static void LayLayerDef(string layerLocation, params string[] listings)
        {
            Directory.CreateDirectory(layerLocation);
            foreach (var listing in listings)
                File.WriteAllText(layerLocation + "\\" + listing, "");
        }

        [Fact]
        public void ReportsTheFilesAndValuesOfTheGivenAppDiskThatTheSystemLacks()
        {
            AppDiskSample.Lay("v1", "E:");
            LayLayerDef(@"E:\ObrotroPvD\Settings\LayerDef\", "SNAPSHOT.DAT.txt", "SOFTWARE.DAT.txt");
            // The system has demo.txt, so the report leaves it out (see the assertions below),
            // while the sample's lib.dll stays missing.
            File.WriteAllText(@"C:\Program Files\Demo\demo.txt", "hello\n");
            using (var key = Registry.LocalMachine.CreateSubKey(@"Software\Obrotro\AppDiskDemo"))
            {
                key.SetValue("Name", "Demo");
                // The report expects 7 for Count, so 8 gives the "Value doesn't match" row; Name
                // is written to match and so gets no row.
                key.SetValue("Count", 8, RegistryValueKind.DWord);
            }
            string html;
            // The finally removes the demo key and prunes the empty parents even when the tool
            // throws, so the registry is left clean for later tests.
            try { html = Run("E:", "-noacl"); }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"Software\Obrotro\AppDiskDemo");
                PolicyValues.Prune(@"Software\Obrotro");
            }

            Assert.Contains(@"<td>File</td><td>C:\Program Files\Demo\lib.dll</td><td>Not Found</td>", html);
            Assert.DoesNotContain("demo.txt", html);
            Assert.Contains(@"<td>Value</td><td>Software\Obrotro\AppDiskDemo -> Blob</td><td>Not Found</td>", html);
            Assert.Contains(@"<td>Value</td><td>Software\Obrotro\AppDiskDemo -> Count</td><td>Value doesn't match <br>actual: 8 <br>expected: 7</td>", html);
            Assert.DoesNotContain("-> Name", html);
        }

        [Fact]
        public void WithoutADriveChecksTheVolumesUnderProgramData()
        {
            // With no drive argument the tool looks at the volumes under ProgramData; a new GUID
            // folder keeps this volume apart from any others.
            var volume = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obrotro", "AppDisks", "Volumes", Guid.NewGuid().ToString("B"));
            var made = new NewFolders(volume);
            try
            {
                AppDiskSample.Lay("v1", Path.Combine(volume, "MetaData"), @"\Settings\LayerDef");
                LayLayerDef(Path.Combine(volume, @"MetaData\Settings\LayerDef\"), "SNAPSHOT.DAT.txt");
                var html = Run("-noacl");
                // This test writes no C:\Program Files\Demo\demo.txt, so the file is reported as
                // Not Found.
                Assert.Contains(@"<td>C:\Program Files\Demo\demo.txt</td><td>Not Found</td>", html);
            }
            finally { made.Dispose(); }
        }

        [Fact]
        public void WithoutADriveOpensEachFileInTheVolumeFolder()
        {
            var volume = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obrotro", "AppDisks", "Volumes", Guid.NewGuid().ToString("B"));
            var made = new NewFolders(volume, volume + @"\Program Files\Demo\demo.txt");
            var stdout = System.Console.Out;
            var output = new StringWriter();
            try
            {
                AppDiskSample.Lay("v1", Path.Combine(volume, "MetaData"), @"\Settings\LayerDef");
                LayLayerDef(Path.Combine(volume, @"MetaData\Settings\LayerDef\"), "SNAPSHOT.DAT.txt");
                // The system copy and the volume copy get the same content.
                File.WriteAllText(@"C:\Program Files\Demo\demo.txt", "hello\n");
                File.WriteAllText(volume + @"\Program Files\Demo\demo.txt", "hello\n");
                // The tool's console output is captured here; the finally puts the original writer
                // back before the assertions run.
                System.Console.SetOut(output);
                Run();
            }
            finally { System.Console.SetOut(stdout); made.Dispose(); }
            Assert.Contains("Layer Key: " + volume + @"\Program Files\Demo\demo.txt", output.ToString());
            Assert.DoesNotContain("Could not find", output.ToString());
        }

        [Fact]
        public void HelpPrintsTheUsage()
        {
            // Standard output is read to the end before WaitForExit, so the child cannot block on
            // a full output pipe while the test waits for it to exit.
            var psi = new ProcessStartInfo("mono", "AppDiskTestTool.exe /?") { WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            {
                Assert.Contains("Usage: AppDiskTestTool.exe", p.StandardOutput.ReadToEnd());
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }
    }
}
