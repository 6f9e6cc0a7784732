using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Obrotro.MetaInstaller;
using Obrotro.MetaInstaller.Analytics;
using Obrotro.Tests.Part081;
using Xunit;

namespace Obrotro.Tests.Part013
{
    /// <summary>
    /// The collector is a TLS listener on 127.0.0.1:443 with the test certificate, which Mono is told to trust for the
    /// test; the uploader's appSettings DefaultRttfHost points at it.
    /// </summary>
    [Collection("VdaSetup")]
    public class AnalyticsUploaderTests : VdaSetup.Test
    {
        private static readonly string Data = Path.Combine(VdaSetup.Bin, "013_ObrotroMetaInstallerAnalytics");

        private static string Receive(TcpListener listener, X509Certificate2 certificate)
        {
            using (var client = listener.AcceptTcpClient())
            using (var tls = new SslStream(client.GetStream()))
            {
                tls.AuthenticateAsServer(certificate);
                var reader = new StreamReader(tls, Encoding.UTF8);
                int length = 0;
                // Header lines are read up to the empty line; only Content-Length is kept, and
                // without that header the body is read as empty.
                for (string line = reader.ReadLine(); line != string.Empty; line = reader.ReadLine())
                {
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    {
                        // 15 is the length of 'Content-Length:'; int.Parse accepts the space that
                        // stays in front of the number.
                        length = int.Parse(line.Substring(15));
                    }
                }

                var body = new char[length];
                reader.ReadBlock(body, 0, length);
                // The declared length 16 equals the byte count of the JSON body, and 'Connection:
                // close' tells the client that no further request follows on this connection.
                byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: 16\r\nConnection: close\r\n\r\n{\"id\":\"tuple-1\"}");
                tls.Write(answer, 0, answer.Length);
                return new string(body);
            }
        }

        /// <summary>
        /// Runs <paramref name="run"/> with the uploader in <paramref name="folder"/> pointed at the collector, and
        /// returns what the uploader posted.
        /// </summary>
        internal static string Collect(string folder, Action run)
        {
            string trust = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust", "88d0bdcb.0");
            string config = Path.Combine(folder, "AnalyticsUploader.exe.config");
            // The trust folder is registered with NewFolders before CreateDirectory runs.
            var trustFolder = new NewFolders(Path.GetDirectoryName(trust));
            Directory.CreateDirectory(Path.GetDirectoryName(trust));
            // Overwriting is allowed in case an earlier run left the file behind.
            File.Copy(Path.Combine(Data, "88d0bdcb.0"), trust, true);
            File.WriteAllText(config, "<configuration><appSettings><add key=\"DefaultRttfHost\" value=\"127.0.0.1\" /></appSettings></configuration>");
            var listener = new TcpListener(IPAddress.Loopback, 443);
            listener.Start();
            try
            {
                // Receive blocks on its own task while the action runs; the 60-second wait fails
                // the test instead of hanging it if nothing arrives.
                Task<string> received = Task.Run(() => Receive(listener, new X509Certificate2(Path.Combine(Data, "localhost.pfx"), string.Empty)));
                run();
                Assert.True(received.Wait(TimeSpan.FromSeconds(60)));
                return received.Result;
            }
            finally
            {
                listener.Stop();
                File.Delete(trust);
                File.Delete(config);
                trustFolder.Dispose();
            }
        }

        [Fact]
        public void AfterTheQuietInstall_TheUploaderPostsTheSessionToTheCollector()
        {
            try
            {
                string posted = Collect(VdaSetup.Bin, () => Assert.Equal(InstallResult.Success, VdaSetup.Run(InstallMode.Install, telemetry: true)));
                // The posted JSON must carry the session id in hyphenated 'D' form, a Success
                // result and the IcaWS component.
                Assert.Contains("\"iid\":\"" + Session.Controller.SessionGuid.ToString("D") + "\"", posted);
                Assert.Contains("\"res\":\"Success\"", posted);
                Assert.Contains("IcaWS_x", posted);
            }
            finally
            {
                // The uninstall runs in finally, whatever the outcome of the collection.
                VdaSetup.Run(InstallMode.Uninstall);
            }
        }
    }
}
