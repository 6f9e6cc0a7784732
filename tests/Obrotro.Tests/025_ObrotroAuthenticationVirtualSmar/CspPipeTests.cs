/*
 * Runs a CSP client against the session's virtual smartcard agent pipe after a smartcard logon. A
 * background thread answers the consent prompts: it refuses the first and grants the later ones.
 * Each Send opens a new connection for one request and one reply, and a request the agent drops
 * surfaces as an IOException. The shared prompts counter is read at the end to check how many
 * consent prompts appeared.
 */
namespace Obrotro.Tests.Part025
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Pipes;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using Obrotro.Authentication.UserCredentialServices;
    using Obrotro.Authentication.VirtualSmartcard.Agent;
    using Obrotro.Tests.Part085;
    using Xunit;

    /// <summary>
    /// A CSP client on the session's agent pipe, after the identity assertion logon of this run's user: the
    /// agent syncs the FAS stand-in's certificate, and the client's key operations go to the FAS key once the
    /// consent prompt (under Xvfb) is answered by the test.
    /// </summary>
    [Collection("Registry")]
    public class CspPipeTests
    {
        /// <summary>
        /// Waits up to five seconds to connect; deserialising fails with an IOException when the
        /// agent closes the pipe without replying.
        /// </summary>
        static NamedPipeMessage Send(NamedPipeMessage message)
        {
            using (var pipe = new NamedPipeClientStream(".", "Obrotro_VirtualSmartcard_Agent_0", PipeDirection.InOut))
            {
                pipe.Connect(5000);
                message.Serialize(pipe);
                pipe.Flush();
                return NamedPipeMessage.Deserialize(pipe);
            }
        }

        /// <summary>
        /// Written by the answering thread through Interlocked and read by the test once that
        /// thread has been joined.
        /// </summary>
        static int prompts;

        /// <summary>
        /// The libc call also sets DISPLAY in the native environment, not only in the managed copy.
        /// </summary>
        [DllImport("libc")]
        static extern int setenv(string name, string value, int overwrite);

        /// <summary>
        /// Starts Xvfb for the prompt when there is no display (Windows Forms reads DISPLAY from the C
        /// environment); it is stopped once this process has ended.
        /// </summary>
        static void EnsureDisplay()
        {
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                return;
            }
            // Picks a display number from 90 to 489 so that separate runs are unlikely to collide.
            int display = 90 + new Random().Next(400);
            // The shell starts Xvfb in the background and polls once a second with kill -0 while
            // this process lives, then kills Xvfb through $!.
            string watch = "Xvfb :" + display + " -nolisten tcp 2>/dev/null & while kill -0 " + Process.GetCurrentProcess().Id + "; do sleep 1; done; kill $!";
            Process.Start(new ProcessStartInfo("sh", "-c '" + watch + "'") { UseShellExecute = false });
            // Waits at most 50 × 100 ms = 5 s for Xvfb's socket file to appear.
            for (int i = 0; i < 50 && !File.Exists("/tmp/.X11-unix/X" + display); i++)
            {
                Thread.Sleep(100);
            }
            Environment.SetEnvironmentVariable("DISPLAY", ":" + display);
            setenv("DISPLAY", ":" + display, 1);
        }

        /// <summary>
        /// Refuses the first consent prompt and grants the next ones, until cancelled; counts them in prompts.
        /// </summary>
        static void AnswerPrompts(CancellationToken stop)
        {
            prompts = 0;
            while (!stop.IsCancellationRequested)
            {
                // OpenForms is copied first because the UI thread can change it during
                // enumeration; only a visible prompt with a handle is answered.
                Form prompt = Application.OpenForms.Cast<Form>().ToArray().OfType<SecurityPrompt>().FirstOrDefault(f => f.IsHandleCreated && f.Visible);
                if (prompt != null)
                {
                    string button = Interlocked.Increment(ref prompts) == 1 ? "Cancel" : "OK";
                    // The click runs on the prompt's own thread through Invoke.
                    prompt.Invoke((Action)(() => ((Button)prompt.Controls[button]).PerformClick()));
                    // Waits up to five seconds for the prompt to close so that the same form is
                    // not answered twice.
                    SpinWait.SpinUntil(() => !Application.OpenForms.Cast<Form>().Contains(prompt), 5000);
                }
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void ClientGetsTheCertificateASignatureAndThePlaintextOnceConsentIsGiven()
        {
            EnsureDisplay();
            using (var logon = new SmartcardLogon())
            {
                logon.LogOn();
                var agent = new VirtualSmartcardAgent();
                var stop = new CancellationTokenSource();
                var answer = new Thread(() => AnswerPrompts(stop.Token));
                answer.Start();
                try
                {
                    Assert.True(agent.SyncCertificates());
                    X509Certificate2 certificate = logon.Fas.Certificate;
                    // The returned secret identifies this client session in every later request.
                    int secret = ((InitializeSmartcardSessionMessage)Send(new InitializeSmartcardSessionMessage { CertificateThumbprint = certificate.Thumbprint })).ProcessSecret;
                    Assert.Equal(certificate.RawData, ((GetSmartcardCertificateMessage)Send(new GetSmartcardCertificateMessage { ProcessSecret = secret })).Certificate);

                    // A request that the session drops (unknown certificate or secret, refused consent) gets no reply.
                    Assert.ThrowsAny<IOException>(() => Send(new InitializeSmartcardSessionMessage { CertificateThumbprint = (certificate.Thumbprint.StartsWith("00") ? "11" : "00") + certificate.Thumbprint.Substring(2) }));
                    Assert.ThrowsAny<IOException>(() => Send(new GetSmartcardCertificateMessage { ProcessSecret = secret + 1 }));

                    byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("to sign"));
                    // This first signing raises the first prompt, which is refused, so the agent
                    // sends no reply.
                    Assert.ThrowsAny<IOException>(() => Send(new PerformSmartcardSignMessage { ProcessSecret = secret, HashToSign = hash, HashType = 0x800c }));
                    // The second prompt is granted; with only two prompts counted at the end, the
                    // second signing and the decryption raise none.
                    for (int i = 0; i < 2; i++)
                    {
                        var signed = (PerformSmartcardSignMessage)Send(new PerformSmartcardSignMessage { ProcessSecret = secret, HashToSign = hash, HashType = 0x800c });
                        // Checks the signature against the certificate's public key, using SHA-256
                        // and PKCS#1 padding.
                        Assert.True(certificate.GetRSAPublicKey().VerifyHash(hash, signed.SignedData, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                    }
                    byte[] plaintext = Encoding.UTF8.GetBytes("session key");
                    byte[] encrypted = certificate.GetRSAPublicKey().Encrypt(plaintext, RSAEncryptionPadding.Pkcs1);
                    // Round trip: data encrypted with the public key comes back as the same
                    // plaintext.
                    Assert.Equal(plaintext, ((PerformSmartcardDecryptMessage)Send(new PerformSmartcardDecryptMessage { ProcessSecret = secret, EncryptedData = encrypted })).DecryptedBlock);

                    // An unrecognised message number 9 gets a reply whose number is 0.
                    Assert.Equal(0, Send(new NamedPipeMessage(9)).MessageNumber);
                }
                finally
                {
                    // The answering thread is stopped and joined before the agent shuts down, even
                    // when an assertion fails.
                    stop.Cancel();
                    answer.Join();
                    agent.Shutdown();
                }
                Assert.Equal(2, prompts);
            }
        }
    }
}
