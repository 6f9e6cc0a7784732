namespace Obrotro.Tests.Part085
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using Microsoft.Win32;
    using Obrotro.Authentication.IdentityAssertion;
    using Obrotro.Authentication.UserCredentialServices;
    using Obrotro.Authentication.VirtualSmartcard.Agent;
    using Obrotro.Tests.Accessors;
    using Obrotro_Authentication_HdxCredentialSelector_Sdk;
    using Xunit;

    /// <summary>
    /// The smart card policies and a FAS stand-in of this run's user on a free port; LogOn does the identity
    /// assertion logon of that user in this process, as the logon host does. Tests using it belong to
    /// [Collection("Registry")]: the pipes and policy keys are the machine's.
    /// </summary>
    public sealed class SmartcardLogon : IDisposable
    {
        public const string VirtualSmartcardKey = @"Software\Policies\Obrotro\Authentication\VirtualSmartcard";

        private static readonly string MonoUserFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono");

        private readonly PolicyValues _policy = new PolicyValues();

        // What the agent makes: its list of the certificates it put in the user's store, and that store.
        private readonly PolicyValues _user = new PolicyValues(Registry.CurrentUser).Keep(ManagedCertificates.ManagedCertificatesKeyHive);
        private readonly NewFolders _store = new NewFolders(Path.Combine(MonoUserFolder, "certs", "My"), Path.Combine(MonoUserFolder, "keypairs"));
        private ComServer _comServer;

        public SmartcardLogon()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string address = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _policy.Set(FederatedAuthenticationServer.AddressesKey, "Address1", address)
                .Set(VirtualSmartcardKey, "Enabled", 1)
                .Set(VirtualSmartcardKey, "ConsentScope", "PerProcess")
                .Set(VirtualSmartcardKey, "ConsentTimeout", "600")
                .Set(VirtualSmartcardKey, "DisconnectOnLock", 0)
                .Set(@"SOFTWARE\Obrotro\VirtualDesktopAgent\Plugins\LogonCspVdaPlugin", "TrustedSmartCardAgent", Process.GetCurrentProcess().MainModule.FileName);
            Fas = new FasServer.FasServer(address, Environment.UserName);
            Fas.Start();
            Cookie = Fas.IssueCookie();
        }

        public FasServer.FasServer Fas { get; private set; }

        public string Cookie { get; private set; }

        public void Set(string name, object value)
        {
            Set(VirtualSmartcardKey, name, value);
        }

        public void Set(string key, string name, object value)
        {
            _policy.Set(key, name, value);
        }

        public void LogOn()
        {
            _comServer = new ComServer();
            var selector = new HdxCredentialSelector();
            selector.Initialize("A" + Cookie);
            var methods = HdxLogonMethod.PasswordLogon | HdxLogonMethod.HdxCertificateLogon;
            selector.QueryLogonMethod(ref methods);
            Assert.Equal(HdxLogonMethod.HdxCertificateLogon, methods);
        }

        public void Dispose()
        {
            _comServer?.Dispose();
            Fas.Dispose();
            _policy.Dispose();
            _user.Dispose();
            _store.Dispose();
        }
    }
}
