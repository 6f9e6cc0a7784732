namespace Obrotro.Tests.Part066
{
    using System;
    using System.Threading;
    using Microsoft.Win32;
    using Obrotro.Fma.Sdk.Registry;
    using Obrotro.Tests.Accessors;
    using Xunit;

    [Collection("Registry")]
    public class RegistryAccessTests
    {
        private const string Root = @"Software\Obrotro\XDservices\Test066";
        private const string PolicyRoot = @"Software\Policies\Obrotro\XDservices\Test066";

        /// <summary>The policy root wins over the normal root, which serves what policy lacks; a write is read back.</summary>
        [Fact]
        public void PolicyRootWinsAndAWriteIsReadBack()
        {
            using (var values = new PolicyValues().Set(Root, "Port", 80).Set(Root, "Name", "normal").Set(PolicyRoot, "Port", 443))
            using (var registry = new RegistryAccess())
            {
                registry.Initialize(Root, PolicyRoot, true);
                Assert.Equal(443, registry.ReadValue("Port", RegistryAccessCacheSetting.Automatic));
                Assert.Equal("normal", registry.ReadValue("Name", RegistryAccessCacheSetting.Automatic));

                // Written below the root: under Mono, closing one handle of a key closes the other open handles of
                // that key with the same access, and the written key's handle is closed after the write.
                registry.CreateKey("Sub");
                registry.WriteValue(@"Sub\Name", "written", RegistryValueKind.String);
                Assert.Equal("written", registry.ReadValue(@"Sub\Name", RegistryAccessCacheSetting.Automatic));
                Registry.LocalMachine.DeleteSubKey(Root + @"\Sub");
            }
        }

        /// <summary>A value changed in the registry behind the cache's back is seen once the watcher clears the cache.</summary>
        [Fact]
        public void ARegistryChangeClearsTheCache()
        {
            using (var values = new PolicyValues().Set(Root, "Port", 80))
            using (var registry = new RegistryAccess())
            using (var cleared = new ManualResetEvent(false))
            {
                registry.Initialize(Root, null, false);
                Assert.Equal(80, registry.ReadValue("Port", RegistryAccessCacheSetting.Automatic));
                registry.CacheCleared += (s, e) => cleared.Set();

                values.Set(Root, "Port", 8080);
                Assert.Equal(80, registry.ReadValue("Port", RegistryAccessCacheSetting.Automatic));
                Assert.True(cleared.WaitOne(TimeSpan.FromSeconds(20)));
                Assert.Equal(8080, registry.ReadValue("Port", RegistryAccessCacheSetting.Automatic));
            }
        }
    }
}
