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
        // Keys of this run only: other test runs on the machine share Mono's HKLM.
        private static readonly string Root = @"Software\Obrotro\XDservices\Test066-" + PolicyValues.Session;
        private static readonly string PolicyRoot = @"Software\Policies\Obrotro\XDservices\Test066-" + PolicyValues.Session;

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

        /// <summary>A root that is missing at the start is read once it appears: the watcher on its nearest parent sees it.</summary>
        [Fact]
        public void ARootThatAppearsLaterIsRead()
        {
            string root = Root + @"\Later";
            using (var registry = new RegistryAccess())
            using (var values = new PolicyValues())
            {
                registry.Initialize(root, null, false);
                Assert.Equal(7, registry.ReadValue("Port", RegistryAccessCacheSetting.Automatic, 7));

                // Written again until seen: a change made before the watcher has registered goes unseen.
                object read = null;
                for (int i = 0; i < 40 && !Equals(read, 81); i++)
                {
                    values.Set(root, "Port", 81);
                    Thread.Sleep(500);
                    read = registry.ReadValue("Port", RegistryAccessCacheSetting.AlwaysRead);
                }

                Assert.Equal(81, read);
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

                // Mono writes a changed key to its file when the key is flushed (else on a timer of its own). The
                // write is repeated until seen: a change made before the watcher thread has registered goes unseen.
                for (int i = 0; i < 40 && !cleared.WaitOne(i == 0 ? 0 : 500); i++)
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Root, true))
                    {
                        key.SetValue("Port", 8080);
                        key.Flush();
                    }

                    if (i == 0)
                    {
                        // The cached value stands until the watcher has cleared the cache.
                        object read = registry.ReadValue("Port", RegistryAccessCacheSetting.Automatic);
                        Assert.True(read.Equals(80) || cleared.WaitOne(0));
                    }
                }

                Assert.True(cleared.WaitOne(0));
                Assert.Equal(8080, registry.ReadValue("Port", RegistryAccessCacheSetting.Automatic));
            }
        }
    }
}
