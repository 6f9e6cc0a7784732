/*
 * Runs the analyser assembly as a separate mono process against sample or generated installer logs
 * and checks its console text. Run copies the assembly into a per-test temp folder, writes a
 * config naming the upload and update addresses, and reads all standard output. Put copies a
 * sample log into that folder. Serve answers one HTTP request on a loopback port, so the upload
 * and update-check tests can see what was posted and control what comes back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Obrotro.Tests.Part047
{
    /// <summary>
    /// Runs MSILogAnalyzer.exe under mono in a temp folder, with its config pointing the outside
    /// services at this machine.
    /// </summary>
    [Collection("VdaSetup")] // with 081's run of the analyzer in this process
    public class MSILogAnalyzerTests : IDisposable
    {
        /// <summary>
        /// This address is passed for the upload and update services in every test that does not
        /// serve them itself.
        /// </summary>
        private const string Closed = "http://127.0.0.1:1/";
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each test gets its own folder
        /// name.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "mla" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so every test's
        /// files start in a fresh folder that is deleted here.
        /// </summary>
        public void Dispose() => NewFolders.Delete(dir);
        /// <summary>
        /// The sample logs are read from this subfolder next to the test assembly and are never
        /// changed; tests work on copies.
        /// </summary>
        private static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "047_ObrotroMSILogAnalyzer");

        private string Run(string uploadUri, string updateUri, params string[] args)
        {
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "MSILogAnalyzer.exe");
            File.Copy(typeof(Obrotro.MSILogAnalyzer.CommandLineHandler).Assembly.Location, exe, true);
            // The config sits beside the copied exe under the exe's name plus ".config", so the
            // analyser reads its UploadUri and MLASecureUpdateUrl settings from it.
            File.WriteAllText(exe + ".config", "<configuration><appSettings><add key=\"UploadUri\" value=\"" + uploadUri +
                "\" /><add key=\"MLASecureUpdateUrl\" value=\"" + updateUri + "\" /></appSettings></configuration>");
            // Each argument is wrapped in quotes, so paths with spaces such as "RalveVan
            // Installation.log" reach the analyser as one argument.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true
            };
            // TMPDIR points at the test folder, so temporary files the analyser makes under mono
            // end up where Dispose removes them.
            psi.EnvironmentVariables["TMPDIR"] = dir;
            using (var p = Process.Start(psi))
            {
                // Output is read to the end before WaitForExit; waiting first could block if the
                // child filled the pipe.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        private string Put(string name, string dataFile)
        {
            Directory.CreateDirectory(dir);
            // File.Copy is called without overwrite, so putting the same name twice in one test
            // throws.
            File.Copy(Path.Combine(Data, dataFile), Path.Combine(dir, name));
            return Path.Combine(dir, name);
        }

        // Answers one HTTP request with the given body; the task gives back the request's body.
        private static Task<string> Serve(string response, out string url)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            return Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (var reader = new StreamReader(client.GetStream(), Encoding.ASCII))
                {
                    int length = 0;
                    // Header lines are read up to the blank line. "Content-Length:" is 15
                    // characters, so for "Content-Length: 12" the Substring gives " 12" and Trim
                    // leaves 12.
                    for (string line; !string.IsNullOrEmpty(line = reader.ReadLine());)
                        if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                            length = int.Parse(line.Substring(15).Trim());
                    var body = new char[length];
                    // Read can return fewer characters than asked for, so it loops until the whole
                    // declared body has arrived.
                    for (int read = 0; read < length;)
                        read += reader.Read(body, read, length - read);
                    byte[] bytes = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: " + response.Length + "\r\nConnection: close\r\n\r\n" + response);
                    client.GetStream().Write(bytes, 0, bytes.Length);
                    // The listener is stopped after the single reply, so a second request to the
                    // same URL is not answered.
                    listener.Stop();
                    return new string(body);
                }
            });
        }

        [Fact]
        public void FailedLog_PrintsFailingActionCodeObjectAndFix()
        {
            string output = Run(Closed, Closed, "-msilogfile", Put("failed.log", "msi_failed.log"), "-upload", "no");

            Assert.Contains("FailureErrorCode_text 1920", output);
            Assert.Contains("FailingAction_text StartServices", output);
            Assert.Contains("ObjectInfo: Vda Monitor", output);
            Assert.Contains("Resolution: Refer to https://support.vendor.example/article/CTX229052", output);
        }

        /// <summary>A failing log without a "Return value 3" line or a LangId entry keeps the English wording and is analysed.</summary>
        [Fact]
        public void FailedLogWithoutLangId_IsAnalysed()
        {
            Directory.CreateDirectory(dir);
            string log = Path.Combine(dir, "nolangid.log");
            // Every line of the sample containing "Return value 3" is dropped, and the analyser
            // must still report the same error code.
            File.WriteAllLines(log, Array.FindAll(File.ReadAllLines(Path.Combine(Data, "msi_failed.log")), l => !l.Contains("Return value 3")));

            Assert.Contains("FailureErrorCode_text 1920", Run(Closed, Closed, "-msilogfile", log, "-upload", "no"));
        }

        [Theory]
        [InlineData("0")]
        [InlineData("3010")]
        public void SucceededLog_ReportsNoErrors(string code)
        {
            // The theory feeds a one-line log whose returning code is 0 in one case and 3010 in
            // the other; the test expects no errors reported for either.
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "ok.log"), "MSI (c) (A0:B4) [10:22:09:000]: MainEngineThread is returning " + code + "\n");

            string output = Run(Closed, Closed, "-msilogfile", Path.Combine(dir, "ok.log"), "-upload", "no");

            Assert.Contains("No Errors Detected", output);
            Assert.DoesNotContain("FailureErrorCode_text", output);
        }

        /// <summary>The log that Windows Installer (the stand-in msiexec) writes for a package it cannot open is analysed as failed.</summary>
        [Fact]
        public void LogOfAPackageThatCannotBeOpened_ReportsTheFailure()
        {
            Directory.CreateDirectory(dir);
            string log = Path.Combine(dir, "open.log");
            var msiexec = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "msiexec"), "/i \"" + Path.Combine(dir, "none.msi") + "\" /lv \"" + log + "\"") { UseShellExecute = false };
            // The test waits for msiexec to exit so that the log is complete before the analyser
            // reads it.
            using (var p = Process.Start(msiexec)) p.WaitForExit();

            string output = Run(Closed, Closed, "-msilogfile", log, "-upload", "no");

            Assert.Contains("MSIReturnCode_text 1619", output);
            Assert.Contains("none.msi -- Installation failed.", output);
        }

        [Fact]
        public void MetaInstallerFolder_FindsAndAnalysesTheFailingComponentsLog()
        {
            Directory.CreateDirectory(Path.Combine(dir, "logs"));
            Put(@"logs\RalveVan Installation.log", "metainstaller.log");
            Put(@"logs\MSI1234.txt", "msi_failed.log");

            // The folder is given as the relative "logs"; it resolves inside the test folder
            // because Run sets that as the working directory.
            string output = Run(Closed, Closed, "-metainstallerlogfolder", "logs", "-upload", "no");

            Assert.Contains("Failing MSI Log file: MSI1234.txt", output);
            Assert.Contains("FailureErrorCode_text 1920", output);
        }

        [Fact]
        public void MetaInstallerFolderOptionWithoutValue_SaysTheLogIsMissing()
        {
            // The option is passed with no folder after it, and the analyser is expected to report
            // the installation log as missing.
            Assert.Contains("RalveVan Installation.log not found", Run(Closed, Closed, "-metainstallerlogfolder"));
        }

        [Fact]
        public void DriverFailure_PrintsTheSetupApiSection()
        {
            Directory.CreateDirectory(Path.Combine(dir, "drv"));
            Put(Path.Combine("drv", "setupapi.dev.log"), "setupapi.dev.log");
            Put(@"drv\install.log", "msi_driver.log");

            // The log path is passed on its own with no switch, and the setupapi log is placed in
            // the same folder.
            string output = Run(Closed, Closed, @"drv\install.log");

            Assert.Contains("Failing Device Operation: SetupCopyOEMInf: C:\\Drivers\\ctxusbm.inf", output);
            Assert.Contains("Failing Device Exit Code: 0xE0000247", output);
        }

        [Fact]
        public async Task Upload_PostsTheReportToTheConfiguredService()
        {
            string url;
            Task<string> request = Serve("{\"id\":\"report-7\"}", out url);

            // No "-upload no" is passed, so the analyser posts its report to the address Serve
            // opened.
            string output = Run(url, Closed, "-msilogfile", Put("failed.log", "msi_failed.log"));

            // The id in Serve's JSON reply must be echoed in the output, and the posted body must
            // carry the same error code that the log yields.
            Assert.Contains("Report uploaded: report-7", output);
            Assert.Contains("\"mErr\":1920", await request);
        }

        [Fact]
        public void UpdateCheck_ReportsANewerVersion()
        {
            string url;
            // The served version is 99.1, so the update check reports it as newer along with the
            // served download address.
            Serve("<msiloganalyzerversion><version>99.1</version><updateUrl>https://updates.vendor.example/mla</updateUrl></msiloganalyzerversion>", out url);

            string output = Run(Closed, url, "-msilogfile", Put("failed.log", "msi_failed.log"), "-upload", "no");

            Assert.Contains("Latest Version: 99.1", output);
            Assert.Contains("Download the latest version from https://updates.vendor.example/mla", output);
        }

        [Fact]
        public void PostToStreamWithNoServer_ReturnsMinusOneAndTheError()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The port is taken from a listener that is stopped at once, so nothing is listening
            // on it when the request is sent.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/up");
            string errorMsg;

            // With no server on the port, SendWebRequest is expected to return -1 and set a
            // non-empty error message.
            int status = Obrotro.MSILogAnalyzer.WebRequestHelper.SendWebRequest(request, new byte[] { 1 }, 1, new MemoryStream(), out errorMsg);

            Assert.Equal(-1, status);
            Assert.NotEmpty(errorMsg);
        }

        [Fact]
        public void Help_ShowsTheSwitches()
        {
            Assert.Contains("-metainstallerlogfolder", Run(Closed, Closed, "-help"));
        }

        [Fact]
        public void NoArguments_WithoutInstallFolder_SaysTheLogIsMissing()
        {
            // Nothing is copied into the folder, so the default installation log is missing and no
            // MSI return code is reported.
            string output = Run(Closed, Closed);

            Assert.Contains("RalveVan Installation.log not found", output);
            Assert.DoesNotContain("MSIReturnCode_text", output);
        }
    }
}
