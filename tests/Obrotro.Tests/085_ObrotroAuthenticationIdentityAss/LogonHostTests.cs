/*
 * Runs the LogonHost program with credential data built from a SmartcardLogon ticket cookie and
 * checks what it prints and its exit code. With a known cookie it reports the certificate logon
 * method, prints the certificate, and signs a hash with the matching key. With an altered cookie
 * it reports AccessDenied and exits with 1.
 */
namespace Obrotro.Tests.Part085
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using Xunit;

    /// <summary>
    /// The identity assertion logon through the example logon host (stubs/LogonHost), in place of Windows
    /// logon: a ticket cookie of the FAS stand-in gives its certificate and a hash signed with its key.
    /// </summary>
    [Collection("Registry")]
    public class LogonHostTests
    {
        /// <summary>
        /// Starts the host under mono and returns its output split into lines. Stdin is closed at
        /// once so a host reading input sees end of stream instead of waiting, and the output is
        /// read to the end before WaitForExit so the pipe cannot fill.
        /// </summary>
        static string[] RunHost(string credentialData, out int exitCode)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LogonHost.exe");
            // Single quotes keep each path and the credential data as one argument each.
            var start = new ProcessStartInfo("mono", "'" + exe + "' '" + credentialData + "'") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var host = Process.Start(start))
            {
                host.StandardInput.Close();
                string output = host.StandardOutput.ReadToEnd();
                host.WaitForExit();
                exitCode = host.ExitCode;
                return output.Split('\n');
            }
        }

        [Fact]
        public void TicketCookieGivesTheCertificateAndASignedHash()
        {
            using (var logon = new SmartcardLogon())
            {
                int exitCode;
                string[] output = RunHost("A" + logon.Cookie, out exitCode);
                Assert.Equal(0, exitCode);
                Assert.Equal("Logon method: HdxCertificateLogon", output[0]);
                Assert.Equal("Certificate: " + logon.Fas.Certificate.Subject + " " + Convert.ToBase64String(logon.Fas.Certificate.RawData), output[2]);
                // The signature is the last space-separated token of the fourth line, in Base64.
                byte[] signature = Convert.FromBase64String(output[3].Substring(output[3].LastIndexOf(' ') + 1));
                byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("logon challenge"));
                // The signature is checked against the SHA-256 of "logon challenge" with the
                // certificate's RSA public key and PKCS#1 padding, so it must come from the
                // matching private key.
                Assert.True(logon.Fas.Certificate.GetRSAPublicKey().VerifyHash(hash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
        }

        [Fact]
        public void UnknownCookieIsDenied()
        {
            using (var logon = new SmartcardLogon())
            {
                int exitCode;
                // Putting "not" before the cookie gives a cookie the host cannot match.
                string[] output = RunHost("Anot" + logon.Cookie, out exitCode);
                Assert.Equal(1, exitCode);
                Assert.Equal("Logon method: AccessDenied", output[0]);
            }
        }
    }
}
