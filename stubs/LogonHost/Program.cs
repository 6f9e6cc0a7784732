// Example host of the identity assertion logon component (085), doing the part of Windows logon and COM
// activation, which this machine lacks, and no more: it registers the LocalServer (ComServer, which also runs
// the in-session pipe service), creates HdxCredentialSelector in-process and calls it in the order logon does:
// Initialize with the ticket's credential data, QueryLogonMethod, then GetPasswordLogon, or GetSmartcardLogon
// and the certificate logon (GetLogonCertificate, PerformCertificateHash on a SHA-256 hash). It prints each
// result, then keeps the LocalServer up until its input ends. Exit code 1 when the logon is refused.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Obrotro.Authentication.IdentityAssertion;
using Obrotro.Authentication.UserCredentialServices;
using Obrotro_Authentication_HdxCredentialSelector_Sdk;

namespace LogonHost
{
    public static class Program
    {
        private const int CALG_SHA_256 = 0x800c;

        public static int Main(string[] args)
        {
            using (new ComServer())
            {
                var selector = new HdxCredentialSelector();
                selector.Initialize(args.Length > 0 ? args[0] : null);
                var methods = HdxLogonMethod.PasswordLogon | HdxLogonMethod.HdxCertificateLogon;
                selector.QueryLogonMethod(ref methods);
                Console.WriteLine("Logon method: " + methods);
                if (methods == HdxLogonMethod.PasswordLogon)
                {
                    string user, domain, password;
                    selector.GetPasswordLogon(out user, out domain, out password);
                    Console.WriteLine("Password logon: " + domain + "\\" + user);
                }
                else if (methods == HdxLogonMethod.HdxCertificateLogon)
                {
                    try
                    {
                        string user, domain, pin, card, reader, container, csp;
                        selector.GetSmartcardLogon(out user, out domain, out pin, out card, out reader, out container, out csp);
                    }
                    catch (LogonCspException e)
                    {
                        Console.WriteLine("Smart card logon: " + e.Message);
                    }
                    byte[] certificate, signature;
                    selector.GetLogonCertificate(out certificate);
                    Console.WriteLine("Certificate: " + new X509Certificate2(certificate).Subject + " " + Convert.ToBase64String(certificate));
                    byte[] hash;
                    using (var sha256 = SHA256.Create())
                    {
                        hash = sha256.ComputeHash(Encoding.UTF8.GetBytes("logon challenge"));
                    }
                    selector.PerformCertificateHash(hash, CALG_SHA_256, out signature);
                    Console.WriteLine("Signature of SHA-256(\"logon challenge\"): " + Convert.ToBase64String(signature));
                }
                else
                {
                    return 1;
                }
                Console.Out.Flush();
                while (Console.In.ReadLine() != null)
                {
                }
                return 0;
            }
        }
    }
}
