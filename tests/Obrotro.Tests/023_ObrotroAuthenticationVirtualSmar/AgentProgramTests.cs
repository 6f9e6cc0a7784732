namespace Obrotro.Tests.Part023
{
    using System;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using Obrotro.Authentication.VirtualSmartcard;
    using Obrotro.Authentication.VirtualSmartcard.Agent;
    using Obrotro.Tests.Part085;
    using Xunit;

    /// <summary>
    /// The agent's start, after the identity assertion logon of this run's user. It runs in an AppDomain of
    /// its own: its shutdown ends ManagedCertificates for the rest of the domain, Mono keeps the registry it
    /// reads per domain, and its events are in static fields.
    /// </summary>
    [Collection("Registry")]
    public class AgentProgramTests
    {
        public class AgentDomain : MarshalByRefObject
        {
            private SmartcardLogon _logon;
            private Thread _main;

            public void Start()
            {
                _logon = new SmartcardLogon();
                _logon.LogOn();
                _main = new Thread(() => Program.Main(new string[0]));
                _main.Start();
            }

            public bool CertificateInstalled()
            {
                var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                try
                {
                    return store.Certificates.Find(X509FindType.FindByThumbprint, _logon.Fas.Certificate.Thumbprint, false).Count > 0;
                }
                finally
                {
                    store.Close();
                }
            }

            /// <summary>
            /// Turns the policy off and plays a lock and an unlock of the session, which wake the agent.
            /// </summary>
            public bool TurnOffAndUnlock()
            {
                _logon.Set("Enabled", 0);
                Program.OnDesktopLockEvent(0, DesktopLockDetection.SessionEvent.Lock);
                Program.OnDesktopLockEvent(0, DesktopLockDetection.SessionEvent.Unlock);
                return _main.Join(30000);
            }

            public void Stop()
            {
                _logon.Dispose();
            }
        }

        static void RunAgent()
        {
            Program.Main(new string[0]);
        }

        [Fact]
        public void AgentSyncsTheCertificatesAndExitsWhenThePolicyIsOff()
        {
            AppDomain domain = AppDomain.CreateDomain("023", null, AppDomain.CurrentDomain.SetupInformation);
            var agent = (AgentDomain)domain.CreateInstanceAndUnwrap(typeof(AgentDomain).Assembly.FullName, typeof(AgentDomain).FullName);
            try
            {
                agent.Start();
                Assert.True(SpinWait.SpinUntil(agent.CertificateInstalled, 20000));
                // A second instance, in a domain of its own as in a process of its own, sees the stop event.
                var second = new Thread(() => AppDomain.CreateDomain("023 second", null, AppDomain.CurrentDomain.SetupInformation).DoCallBack(RunAgent));
                second.Start();
                Assert.True(second.Join(5000));
                Assert.True(agent.TurnOffAndUnlock());
                Assert.False(agent.CertificateInstalled());
            }
            finally
            {
                agent.Stop();
            }
        }
    }
}
