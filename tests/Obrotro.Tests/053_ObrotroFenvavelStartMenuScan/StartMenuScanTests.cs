/*
 * Runs the StartMenuScan program under Mono against a start menu built under a fixed folder, with
 * the Shell Folders registry values pointing at it, then checks its capture XML, its diff output
 * and its usage exit. The program runs with that folder as its working directory, so the relative
 * capture.xml is written there and read back by the later diff.
 */
namespace Obrotro.Tests.Part053
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.CompilerServices;
    using Obrotro.Tests.Accessors;
    using Xunit;

    [Collection("Registry")]
    public class StartMenuScanTests
    {
        private const string Root = "/tmp/startmenu";
        private const string ShellFolders = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders";

        /// <summary>
        /// CallerFilePath is filled in at compile time with this source file's path, so the data
        /// folder is the one beside the source, not beside the built test.
        /// </summary>
        private static string Data([CallerFilePath] string here = "")
        {
            return Path.Combine(Path.GetDirectoryName(here), "startmenu");
        }

        private static int Scan(string args, out string output)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StartMenuScan.exe") + "\" " + args)
            {
                WorkingDirectory = Root, UseShellExecute = false, RedirectStandardOutput = true
            };
            using (Process p = Process.Start(psi))
            {
                // Reading standard output to its end before WaitForExit keeps a full pipe from
                // blocking the child.
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        /// <summary>
        /// Capture lists the start menu's shortcut to an existing exe (read from its .lnk) and skips the one whose
        /// exe is missing; after a shortcut is added, diffSystemAgainstFile prints only that one; a missing
        /// argument prints the usage and returns -1.
        /// </summary>
        [Fact]
        public void CapturesAndDiffsTheStartMenu()
        {
            string programs = Path.Combine(Root, "Start Menu", "Programs");
            var made = new NewFolders(Root);
            Directory.CreateDirectory(Path.Combine(programs, "Accessories"));
            Directory.CreateDirectory(Path.Combine(Root, "bin"));
            Directory.CreateDirectory(Path.Combine(Root, "Users", @"Default\AppData\Roaming\Microsoft\Windows\Start Menu\Programs"));
            File.WriteAllText(Path.Combine(Root, "bin", "editor.exe"), "");
            File.WriteAllText(Path.Combine(Root, "bin", "viewer.exe"), "");
            File.Copy(Path.Combine(Data(), "Editor.lnk"), Path.Combine(programs, "Accessories", "Editor.lnk"), true);
            // No gone.exe is written under bin, so this shortcut points at a missing file.
            File.Copy(Path.Combine(Data(), "Gone.lnk"), Path.Combine(programs, "Gone.lnk"), true);
            // Viewer.lnk is only added after the first capture; removing a copy left by an earlier
            // run keeps it out of capture.xml, so the diff still finds it new.
            File.Delete(Path.Combine(programs, "Viewer.lnk"));
            var values = new PolicyValues()
                .Set(ShellFolders, "Common Start Menu", Path.Combine(Root, "Start Menu"))
                .Set(ShellFolders, "Common Programs", programs)
                .Set(ShellFolders, "Common Startup", Path.Combine(programs, "Startup"))
                .Set(ShellFolders, "Common Desktop", "Desktop");
            try
            {
                string output;
                // The program's output is the assertion message, so a failing run shows what it
                // printed.
                Assert.True(Scan("capture capture.xml", out output) == 0, output);
                string capture = File.ReadAllText(Path.Combine(Root, "capture.xml"));
                Assert.Contains("<Shortcut Executable=\"/tmp/startmenu/bin/editor.exe\" Arguments=\"--new\" Description=\"Text editor\" DisplayName=\"Editor\"", capture);
                Assert.Contains("WorkingDirectory=\"/tmp/startmenu/bin\"", capture);
                Assert.DoesNotContain("gone.exe", capture);

                File.Copy(Path.Combine(Data(), "Viewer.lnk"), Path.Combine(programs, "Viewer.lnk"));
                Assert.True(Scan("diffSystemAgainstFile capture.xml", out output) == 0, output);
                Assert.Contains("Executable=\"/tmp/startmenu/bin/viewer.exe\" Arguments=\"-f\" Description=\"Image viewer\"", output);
                Assert.DoesNotContain("editor.exe", output);

                // The usage path returns -1, which reads as 255 because a process exit status
                // keeps only its low 8 bits.
                Assert.Equal(255, Scan("capture", out output));
                Assert.Contains("diffSystemAgainstFile <inFile> [outfile]", output);
            }
            finally
            {
                values.Dispose();
                made.Dispose();
            }
        }
    }
}
