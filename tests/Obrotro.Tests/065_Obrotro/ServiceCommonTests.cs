namespace Obrotro.Tests.Part065
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Win32;
    using Obrotro.Fma.Sdk.DelegatedAdminInterfaces;
    using Obrotro.Fma.Sdk.InterServiceManager;
    using Obrotro.Fma.Sdk.ServiceCommon;
    using Obrotro.Fma.Sdk.ServiceCommon.VirtualSite;
    using Obrotro.Fma.Sdk.Utilities.Logging;
    using Obrotro.Fma.Sdk.Utilities.Service;
    using Obrotro.Tests.Accessors;
    using Obrotro.Tests.Part044;
    using Xunit;

    /// <summary>The service's part of hosting virtual sites: a context per site, kept until it is stopped.</summary>
    internal sealed class SiteHost : IVirtualSiteHost
    {
        public VirtualSiteContext Start(IVirtualSiteDescriptor virtualSiteDescriptor, IInterServiceManager ism) => new SiteContext(virtualSiteDescriptor, ism);

        public void Stop(VirtualSiteContext virtualSiteContext) => virtualSiteContext.Dispose();

        internal sealed class SiteContext : VirtualSiteContext
        {
            public SiteContext(IVirtualSiteDescriptor descriptor, IInterServiceManager ism) : base(descriptor, ism)
            {
            }
        }
    }

    [Collection("Registry")]
    public class VirtualSiteManagerTests
    {
        private const string Sites = @"SOFTWARE\Obrotro\Config\MultipleVirtualSites";

        private static void WriteSite(Guid id, string customer)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(Sites + "\\" + id))
            {
                foreach (var name in new[] { "ConnectionString", "PrivateKey", "InstanceId", "ServiceName" })
                {
                    key.SetValue(name, name + " of " + customer);
                }

                key.SetValue("CustomerName", customer);
            }
        }

        [Fact]
        public void StartsTheSitesOfTheRegistryAndFollowsItsChanges()
        {
            Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();
            WriteSite(a, "alpha");
            WriteSite(b, "beta");
            try
            {
                VirtualSiteManager.Initialize("S-1-5-21-1-2-3-1001", "Monitor", new SiteHost(), FmaNullLog.Instance);
                VirtualSiteManager.Start();

                Assert.Equal("beta", VirtualSiteManager.Get<SiteHost.SiteContext>(b).CustomerName);
                Assert.Equal(b, VirtualSiteManager.Get<SiteHost.SiteContext>(b).Ism.VirtualSiteId);
                Assert.Throws<VirtualSiteNotRegisteredException>(() => VirtualSiteManager.Get<SiteHost.SiteContext>(c));

                Registry.LocalMachine.DeleteSubKeyTree(Sites + "\\" + a);
                WriteSite(c, "gamma");
                Assert.Equal(new[] { b, c }.Select(g => g.ToString()).OrderBy(s => s), VirtualSiteManager.GetVirtualSites().OrderBy(s => s));
            }
            finally
            {
                VirtualSiteManager.Closedown();
                Registry.LocalMachine.DeleteSubKeyTree(Sites, false);
                PolicyValues.Prune(Sites);
            }
        }
    }

    [Collection("Controller")]
    public class DelegatedAdminProviderTests
    {
        private readonly ConfigurationServiceFixture fixture;

        public DelegatedAdminProviderTests(ConfigurationServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// No Delegated Admin service is registered with the Configuration Service: the check can't be made, so the
        /// operation is refused, and a caller that is a local administrator does not get past that.
        /// </summary>
        [Fact]
        public void RefusesWhenThePermissionCannotBeChecked()
        {
            using (var ism = this.fixture.NewIsm())
            {
                var provider = new DelegatedAdminProvider("Monitor", null, ism, FmaNullLog.Instance);

                var e = Assert.Throws<AuthorizationFailureException>(() => provider.DemandPermission("GetSites"));
                Assert.Equal("GetSites", e.Operation);
                Assert.IsType<NoMatchingServiceInstanceException>(e.InnerException);
                Assert.Throws<AuthorizationFailureException>(() => provider.RunAs(new[] { "S-1-5-32-544" },
                    () => provider.DemandPermission("GetSites", ServiceRegistrationStates.Registered)));
                Assert.Throws<AuthorizationFailureException>(() => provider.CheckScopePermissions("GetSites"));
            }
        }
    }
}
