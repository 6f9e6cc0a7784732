namespace Obrotro.Tests.Part044
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using System.Transactions;
    using Obrotro.Fma.Sdk.InterServiceManager;
    using Obrotro.Fma.Sdk.InterServiceManager.ServiceDiscovery;
    using Obrotro.Fma.Sdk.InterServiceManager.Types;
    using Obrotro.Fma.Sdk.Utilities.Logging;
    using Obrotro.Stubs.ConfigurationService;
    using Xunit;

    /// <summary>
    /// The Configuration Service stand-in serves its data file at a free port in place of 8731, the Broker stand-in
    /// its own in place of 8734, the Delegated Admin stand-in its own in place of 8736; the instance registered at
    /// 8732 (this machine's own, so the preferred one) is a socket that drops every connection.
    /// </summary>
    public sealed class ConfigurationServiceFixture : IDisposable
    {
        public const string MachineSid = "S-1-5-21-1-2-3-1001";
        public static readonly Guid ServiceGroupUid = new Guid("5b3c3d0e-6a43-4e0c-9a57-2f6a1c0d1e01");
        private readonly ConfigurationService service;
        private readonly Obrotro.Stubs.Broker.Broker broker;
        private readonly Obrotro.Stubs.DelegatedAdmin.DelegatedAdmin admin;
        private readonly TcpListener dead = new TcpListener(IPAddress.Loopback, 0);

        public ConfigurationServiceFixture()
        {
            // WCF calls block pool threads on both ends; enough of them keeps other tests' tasks from waiting.
            ThreadPool.GetMinThreads(out int workers, out int ports);
            ThreadPool.SetMinThreads(Math.Max(workers, 32), Math.Max(ports, 32));
            int port = FreePort(), brokerPort = FreePort(), adminPort = FreePort();
            this.dead.Start();
            new Thread(() => { try { while (true) { this.dead.AcceptSocket().Close(); this.DeadCalls++; } } catch (SocketException) { } }) { IsBackground = true }.Start();
            this.Address = "http://127.0.0.1:" + port + "/Config";
            this.DataFile = Path.GetTempFileName();
            File.WriteAllText(this.DataFile, File.ReadAllText("configuration-service.xml")
                .Replace("127.0.0.1:8731/", "127.0.0.1:" + port + "/")
                .Replace("127.0.0.1:8732/", "127.0.0.1:" + ((IPEndPoint)this.dead.LocalEndpoint).Port + "/")
                .Replace("127.0.0.1:8734/", "127.0.0.1:" + brokerPort + "/")
                .Replace("127.0.0.1:8736/", "127.0.0.1:" + adminPort + "/"));
            this.service = new ConfigurationService(this.DataFile).Listen(this.Address);
            this.broker = new Obrotro.Stubs.Broker.Broker("broker.xml").Listen("http://127.0.0.1:" + brokerPort + "/Broker");
            this.admin = new Obrotro.Stubs.DelegatedAdmin.DelegatedAdmin("delegated-admin.xml").Listen("http://127.0.0.1:" + adminPort + "/Admin");
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public string Address { get; }

        public string DataFile { get; }

        public int DeadCalls { get; private set; }

        /// <summary>An ISM of this machine initialized, as IsmFactory does, with the live Configuration Service.</summary>
        public InterServiceManager NewIsm()
        {
            var ism = new InterServiceManager(MachineSid, FmaNullLog.Instance, Guid.Empty);
            var initial = new ServiceInstance { Address = this.Address, ServiceGroupUid = ServiceGroupUid };
            ism.Initialize(ServiceGroupUid, new CcServiceDiscovery(ism, new[] { initial }));
            return ism;
        }

        public void Dispose()
        {
            this.service.Dispose();
            this.broker.Dispose();
            this.admin.Dispose();
            this.dead.Stop();
            File.Delete(this.DataFile);
        }
    }

    /// <summary>The tests that reach the stand-ins share them, one test at a time.</summary>
    [CollectionDefinition("Controller")]
    public class ControllerCollection : ICollectionFixture<ConfigurationServiceFixture>
    {
    }

    [Collection("Controller")]
    public class InterServiceManagerTests
    {
        private readonly ConfigurationServiceFixture fixture;

        public InterServiceManagerTests(ConfigurationServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void InitializeFillsTheCacheFromTheConfigurationService()
        {
            using (var ism = this.fixture.NewIsm())
            {
                Assert.NotNull(ism.GetPreferredServiceInstance(new ServiceFamily("Config", "InterService", 2, 2)));

                Assert.Equal(8, ism.RegisteredServiceInstances.Count());
                Assert.Equal("Primary", ism.Zones.Single().Name);
                Assert.True(ism.IsThisMachineRegistered());
                Assert.True(ism.IsServiceTrusted("S-1-5-20"));
                Assert.False(ism.IsServiceTrusted("S-1-5-21-9-9-9-500"));
                Assert.Throws<NoMatchingServiceInstanceException>(() => ism.GetPreferredServiceInstance(new ServiceFamily("Broker", "SDK", 1, 1)));
            }
        }

        [Fact]
        public void CallAndRetrySuspendsTheFailingInstanceAndUsesTheNext()
        {
            using (var ism = this.fixture.NewIsm())
            {
                var client = ism.GetClient<IConfigurationServiceApi>("Config", "InterService", 2, 2);
                int before = this.fixture.DeadCalls;

                Assert.Equal(ConfigurationServiceFixture.ServiceGroupUid, client.CallAndRetry(c => c.GetServiceGroupUid()));
                Assert.Equal(before + 1, this.fixture.DeadCalls);

                Assert.Equal(2, client.CallAndRetry(c => c.GetRegisteredServiceConnections(null, "Config", null, null, 2)).Length);
                Assert.Equal(before + 1, this.fixture.DeadCalls);

                // The calls leave no ambient transaction on the caller's thread for a later TransactionScope to join.
                Assert.Null(Transaction.Current);
            }
        }
    }

    public class ServiceInstanceTests
    {
        /// <summary>Instances that differ only by whitespace around their texts are equal, so a set finds one by the other.</summary>
        [Fact]
        public void InstancesDifferingOnlyByWhitespace_AreFoundInASet()
        {
            var set = new System.Collections.Generic.HashSet<ServiceInstance> { new ServiceInstance { Address = "http://host/Config", Binding = "WSHttp" } };
            Assert.True(set.Contains(new ServiceInstance { Address = " http://host/Config ", Binding = "WSHttp " }));
        }
    }
}
