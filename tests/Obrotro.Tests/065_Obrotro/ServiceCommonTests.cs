/*
 * Tests the service-common layer against the machine registry, a delegated-admin provider, a
 * service config file and environment variables. The virtual-site tests write one subkey per site,
 * or the VirtualSiteId value, and check what the manager or provider reports after the registry
 * changes. SiteHost gives the static VirtualSiteManager a concrete context type to build and cast
 * to. Registry tests share the "Registry" collection, so xUnit runs them one after another, and
 * each one removes or restores its keys when it ends.
 */
namespace Obrotro.Tests.Part065
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Microsoft.Win32;
    using Obrotro.Fma.Sdk.DelegatedAdminInterfaces;
    using Obrotro.Fma.Sdk.InterServiceManager;
    using Obrotro.Fma.Sdk.ServiceCommon;
    using Obrotro.Fma.Sdk.ServiceCommon.Settings;
    using Obrotro.Fma.Sdk.ServiceCommon.VirtualSite;
    using Obrotro.Fma.Sdk.ServiceCommon.VirtualSiteProvider;
    using Obrotro.Fma.Sdk.Utilities.Logging;
    using Obrotro.Fma.Sdk.Utilities.Service;
    using Obrotro.Tests.Accessors;
    using Obrotro.Tests.Part044;
    using Xunit;

    /// <summary>The service's part of hosting virtual sites: a context per site, kept until it is stopped.</summary>
    internal sealed class SiteHost : IVirtualSiteHost
    {
        /// <summary>
        /// Start builds a new context from the descriptor and ISM each time; Stop disposes the
        /// context it is handed, so a context lives from Start until Stop.
        /// </summary>
        public VirtualSiteContext Start(IVirtualSiteDescriptor virtualSiteDescriptor, IInterServiceManager ism) => new SiteContext(virtualSiteDescriptor, ism);

        public void Stop(VirtualSiteContext virtualSiteContext) => virtualSiteContext.Dispose();

        /// <summary>
        /// SiteContext adds nothing to the base class; it exists so that
        /// Get&lt;SiteHost.SiteContext&gt; has a concrete type to return.
        /// </summary>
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
        /// <summary>
        /// Each site is a subkey of this key, named by the site's GUID.
        /// </summary>
        private const string Sites = @"SOFTWARE\Obrotro\Config\MultipleVirtualSites";

        /// <summary>
        /// Each value reads as its own name plus the customer: for "beta", ConnectionString is
        /// "ConnectionString of beta", and so on for the other three names.
        /// </summary>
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
            // c gets no subkey before Start, so asking the manager for it must throw.
            Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();
            WriteSite(a, "alpha");
            WriteSite(b, "beta");
            try
            {
                // The manager is used only through static calls, so its state outlives this test
                // unless Closedown in the finally block ends it.
                VirtualSiteManager.Initialize("S-1-5-21-1-2-3-1001", "Monitor", new SiteHost(), FmaNullLog.Instance);
                VirtualSiteManager.Start();

                Assert.Equal("beta", VirtualSiteManager.Get<SiteHost.SiteContext>(b).CustomerName);
                // The site's ISM carries the GUID of the subkey the site was read from.
                Assert.Equal(b, VirtualSiteManager.Get<SiteHost.SiteContext>(b).Ism.VirtualSiteId);
                Assert.Throws<VirtualSiteNotRegisteredException>(() => VirtualSiteManager.Get<SiteHost.SiteContext>(c));

                // Removing a's subkey and writing c's leaves b and c in the registry, and the
                // listing must match that.
                Registry.LocalMachine.DeleteSubKeyTree(Sites + "\\" + a);
                WriteSite(c, "gamma");
                // Both sides are sorted, so only the set of ids counts, not the order in which the
                // manager returns them.
                Assert.Equal(new[] { b, c }.Select(g => g.ToString()).OrderBy(s => s), VirtualSiteManager.GetVirtualSites().OrderBy(s => s));
            }
            finally
            {
                // Closedown runs before the key tree is deleted; false lets DeleteSubKeyTree pass
                // quietly if the key is already gone.
                VirtualSiteManager.Closedown();
                Registry.LocalMachine.DeleteSubKeyTree(Sites, false);
                PolicyValues.Prune(Sites);
            }
        }
    }

    [Collection("Registry")]
    public class HklmVirtualSiteProviderTests
    {
        private const string Config = @"SOFTWARE\Obrotro\Config";

        /// <summary>A provider that started on the on-premises default takes up the site whose id is written later.</summary>
        [Fact]
        public void SwitchesFromTheOnPremDefaultToASiteWrittenLater()
        {
            using (var values = new PolicyValues().Keep(Config))
            {
                using (var key = Registry.LocalMachine.CreateSubKey(Config))
                {
                    // With no VirtualSiteId value, the provider reports a single site whose id is
                    // Guid.Empty.
                    key.DeleteValue("VirtualSiteId", false);
                }

                var provider = new HklmVirtualSiteProvider(null);
                var changes = 0;
                provider.VirtualSitesChanged += (sender, e) => changes++;
                Assert.Equal(Guid.Empty, provider.VirtualSites().Single().VirtualSiteId);

                var site = Guid.NewGuid();
                // The id is written only after the provider and its handler exist, so the switch
                // must come from the provider noticing the change, counted as exactly one event.
                values.Set(Config, "VirtualSiteId", site.ToString());

                Assert.Equal(site, provider.VirtualSites().Single().VirtualSiteId);
                Assert.Equal(1, changes);
            }
        }

        /// <summary>A site whose optional values are absent from the registry stays unchanged from one refresh to the next.</summary>
        [Fact]
        public void KeepsASiteWithoutItsOptionalValuesUnchanged()
        {
            using (var values = new PolicyValues().Set(Config, "VirtualSiteId", Guid.NewGuid().ToString()))
            {
                using (var key = Registry.LocalMachine.CreateSubKey(Config))
                {
                    // These are the optional values; false keeps DeleteValue from throwing when a
                    // value is already absent.
                    foreach (var name in new[] { "PrivateKey", "InstanceId", "ServiceName", "TenantId" })
                    {
                        key.DeleteValue(name, false);
                    }
                }

                var provider = new HklmVirtualSiteProvider(null);
                var changes = 0;
                provider.VirtualSitesChanged += (sender, e) => changes++;
                var site = provider.VirtualSites().Single();

                // Assert.Same requires the very same object on the second call, not a new equal
                // one, and no change event may have fired.
                Assert.Same(site, provider.VirtualSites().Single());
                Assert.Equal(0, changes);
            }
        }
    }

    /// <summary>
    /// The fixture reaches the class through its constructor, and each test builds its own ISM from
    /// it.
    /// </summary>
    [Collection("Controller")]
    public class DelegatedAdminProviderTests
    {
        private readonly ConfigurationServiceFixture fixture;

        public DelegatedAdminProviderTests(ConfigurationServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// The Delegated Admin stand-in answers from its file: an administrator's rights allow what its roles grant, over
        /// their scopes; a caller who is not in the file is refused (a local administrator too, when the service has no
        /// registration logic to fall back on).
        /// </summary>
        [Fact]
        public void AllowsWhatTheAdministratorsRightsGrant_AndRefusesOthers()
        {
            using (var ism = this.fixture.NewIsm())
            {
                var provider = new DelegatedAdminProvider("Monitor", null, ism, FmaNullLog.Instance);
                // stranger's second SID is the built-in Administrators group, so the refusals
                // below also cover a local administrator.
                string[] alice = { "S-1-5-21-1-2-3-1105" }, bob = { "S-1-5-21-1-2-3-1106" }, stranger = { "S-1-5-21-1-2-3-1999", "S-1-5-32-544" };

                provider.RunAs(alice, () => provider.DemandPermission("SetDBConnection"));
                // For alice the scope check returns null, while bob's returns a list holding a
                // single scope id.
                Assert.Null(provider.RunAs(alice, () => provider.CheckScopePermissions("GetServiceStatus")));
                Assert.Equal(new[] { new Guid("3e0b6b5a-1c2d-4e3f-8a9b-0c1d2e3f4a01") }, provider.RunAs(bob, () => provider.CheckScopePermissions("GetServiceStatus")));
                Assert.Throws<UnauthorizedAccessException>(() => provider.RunAs(bob, () => provider.DemandPermission("SetDBConnection")));
                // Even with the Registered state passed, a caller absent from the file is refused.
                Assert.Throws<UnauthorizedAccessException>(() => provider.RunAs(stranger, () => provider.DemandPermission("GetServiceStatus", ServiceRegistrationStates.Registered)));
                Assert.Throws<UnauthorizedAccessException>(() => provider.RunAs(stranger, () => provider.DemandScopePermissions("GetServiceStatus")));
                // LookupScope returns true although "Nowhere" is not found; that name's slot holds
                // null, so results stay aligned with the names passed in.
                Assert.True(provider.LookupScope(new[] { "Lab", "Nowhere" }, out ScopeReference[] scopes));
                Assert.Equal("Lab", scopes[0].ScopeName);
                Assert.Null(scopes[1]);
            }
        }
    }

    public class ConfigFileTests
    {
        /// <summary>
        /// A service endpoint whose address is relative (it takes the base address) is not an HTTP address to reserve;
        /// the HTTP endpoint beside it is listed, with its port.
        /// </summary>
        [Fact]
        public void HttpEndpoints_LeaveOutARelativeAddress()
        {
            // A unique temp name keeps parallel runs apart; only the .config file is written, and
            // the .exe path itself is never created.
            string exe = Path.Combine(Path.GetTempPath(), "configfile065-" + Guid.NewGuid().ToString("N") + ".exe");
            File.WriteAllText(exe + ".config", "<?xml version=\"1.0\"?><configuration><system.serviceModel><services><service name=\"Svc\">"
                + "<endpoint address=\"\" binding=\"netTcpBinding\" contract=\"ISvc\"/>"
                + "<endpoint address=\"http://localhost:8080/Sdk\" binding=\"basicHttpBinding\" contract=\"ISdk\"/>"
                + "</service></services></system.serviceModel></configuration>");
            try
            {
                var config = new ConfigFile(exe);

                // Of the two endpoints, only the basicHttpBinding one with an absolute http
                // address is listed, giving port 8080; the empty-address netTcp endpoint is not.
                Assert.Equal(new[] { 8080 }, config.AllHttpBasedEndpoints().Select(e => e.Address.Port));
            }
            finally
            {
                File.Delete(exe + ".config");
            }
        }
    }

    public class ServiceSettingsTests
    {
        /// <summary>
        /// The identity settings provider is set by its own variable, apart from the identity provider's. A fresh
        /// instance, as the process-wide one keeps the first values it reads.
        /// </summary>
        [Fact]
        public void IdentitySettingsProvider_ComesFromItsOwnVariable()
        {
            // Both variables are set before the instance is built, so the constructor reads these
            // values.
            Environment.SetEnvironmentVariable("IDENTITY_PROVIDER", "Cws");
            Environment.SetEnvironmentVariable("IDENTITY_SETTINGS_PROVIDER", "Registry");
            try
            {
                // Passing true lets Activator call the non-public parameterless constructor,
                // giving an instance that has read nothing before.
                var settings = (ServiceSettings)Activator.CreateInstance(typeof(ServiceSettings), true);

                Assert.Equal("Cws", settings.IdentityProvider);
                Assert.Equal("Registry", settings.IdentitySettingsProvider);
            }
            finally
            {
                // Setting a variable to null removes it from this process, so later tests do not
                // inherit either value.
                Environment.SetEnvironmentVariable("IDENTITY_PROVIDER", null);
                Environment.SetEnvironmentVariable("IDENTITY_SETTINGS_PROVIDER", null);
            }
        }
    }
}
