namespace Obrotro.Tests.Part048
{
    using System;
    using System.IO;
    using System.Threading;
    using Microsoft.Win32;
    using Obrotro.Monitor.Common;
    using Obrotro.Monitor.HotfixInventory;
    using Xunit;

    /// <summary>Runs alone: under Mono, closing a key's handle closes the key's other handles in the process, which
    /// breaks a registry watcher's reads while other tests open and close keys.</summary>
    [CollectionDefinition("Registry watchers", DisableParallelization = true)]
    public class RegistryWatchersCollection
    {
    }

    [Collection("Registry watchers")]
    public class HotfixInventoryTests
    {
        private static readonly string[][] Hotfixes =
        {
            new[] { "{3A0C2E5B-8E55-4D2E-9C1B-0F6E3C1D2A11}", "XD_Fix_0042", "CTX123456" },
            new[] { "{7B1D3F6C-9F66-4E3F-8D2C-1A7F4D2E3B22}", "XD_Fix_0007", "CTX54321" },
        };

        /// <summary>A .reg export of the hotfix keys hashes like the same hotfixes read from the registry.</summary>
        [Fact]
        public void RegFileHotfixes_HashLikeTheSameHotfixesInTheRegistry()
        {
            const string root = @"SOFTWARE\Obrotro\RalveVan\Hotfixes";
            string regFile = Path.GetTempFileName();
            var text = "Windows Registry Editor Version 5.00\r\n\r\n";
            try
            {
                foreach (var fix in Hotfixes)
                {
                    using (var key = Registry.LocalMachine.CreateSubKey(root + "\\" + fix[0]))
                    {
                        key.SetValue("HotfixName", fix[1]);
                        key.SetValue("HotfixArticle", fix[2]);
                        key.SetValue("HotfixFileFormat", "MSP");
                    }

                    text += "[HKEY_LOCAL_MACHINE\\" + root + "\\" + fix[0] + "]\r\n\"HotfixName\"=\"" + fix[1] + "\"\r\n\"HotfixArticle\"=\"" + fix[2] + "\"\r\n\"HotfixFileFormat\"=\"MSP\"\r\n\r\n";
                }

                File.WriteAllText(regFile, text);
                ILog log = InfrastructureLog.Instance;
                var fromFile = new HotfixInformation(new RegFileRegistryHotfixSource(regFile, log), log);
                var registry = new ModernRegistryHotfixSource(log);
                // Mono keeps one registry for both views, so one view holds the set once.
                var fromRegistry = new HotfixInformation(registry, log).ComputeHash(registry.GetHotfixesFrom(RegistryView.Registry64));

                Assert.NotNull(fromRegistry);
                Assert.Equal(fromRegistry, fromFile.ComputeHash());
            }
            finally
            {
                File.Delete(regFile);
                foreach (var fix in Hotfixes)
                {
                    Registry.LocalMachine.DeleteSubKeyTree(root + "\\" + fix[0], false);
                }

                Accessors.PolicyValues.Prune(root);
            }
        }
    
        /// <summary>A hotfix added to the registry while the watcher runs is reported with the hashes before and after.</summary>
        [Fact]
        public void HotfixAddedToTheRegistry_IsReportedWithTheNewHash()
        {
            const string root = @"SOFTWARE\Obrotro\RalveVan\Hotfixes";
            ILog log = InfrastructureLog.Instance;
            string first = root + "\\" + Hotfixes[0][0], second = root + "\\" + Hotfixes[1][0];
            try
            {
                AddMspHotfix(first, Hotfixes[0][1]);
                var changes = new System.Collections.Concurrent.BlockingCollection<string[]>();
                using (var inventory = new HotfixInformation(new ModernRegistryHotfixSource(log), log, TimeSpan.FromMilliseconds(100)))
                {
                    inventory.HotfixesChanged = (oldHash, newHash, records) => changes.Add(new[] { oldHash, newHash });
                    inventory.BeginHotfixChangeWatcher();
                    string before = inventory.ComputeHash();
                    Thread.Sleep(1500);
                    AddMspHotfix(second, Hotfixes[1][1]);

                    // A report of the unchanged set (another writer under the key, or a read that raced a close) is passed over.
                    string[] change;
                    while (changes.TryTake(out change, TimeSpan.FromSeconds(20)) && change[1] == before)
                    {
                    }

                    Assert.Equal(inventory.ComputeHash(), change?[1]);
                    Assert.NotEqual(before, change[1]);
                }
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(first, false);
                Registry.LocalMachine.DeleteSubKeyTree(second, false);
                Accessors.PolicyValues.Prune(root);
            }
        }
    
        private static void AddMspHotfix(string key, string name)
        {
            using (var hotfix = Registry.LocalMachine.CreateSubKey(key))
            {
                hotfix.SetValue("HotfixFileFormat", "MSP");
                hotfix.SetValue("HotfixName", name);
            }
        }
    }
}
