namespace Obrotro.Tests.Accessors
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Win32;

    /// <summary>
    /// Writes registry values (HKLM unless another hive is given) for one test and, at Dispose, puts the keys that it
    /// wrote in, or was told to keep, back as they were: a key that was missing is deleted with all under it, and so
    /// are the keys above it left empty; the values of one that was there are put back. Tests using it run one at a
    /// time (in [Collection("Registry")] or another collection that is not run in parallel).
    /// </summary>
    internal sealed class PolicyValues : IDisposable
    {
        /// <summary>A session number of this test run, so its policy keys are its own.</summary>
        public static readonly int Session = 70000 + new Random().Next(20000);

        /// <summary>The firewall stand-in's service, which each ServiceController that the code makes enters.</summary>
        public const string FirewallService = @"SYSTEM\CurrentControlSet\Services\MpsSvc";

        private readonly RegistryKey hive;
        private readonly Dictionary<string, Dictionary<string, object[]>> kept = new Dictionary<string, Dictionary<string, object[]>>(StringComparer.OrdinalIgnoreCase);

        public PolicyValues(RegistryKey hive = null)
        {
            this.hive = hive ?? Registry.LocalMachine;
        }

        /// <summary>The session's user policy key of a Path.</summary>
        public static string User(string path)
        {
            return @"Software\Policies\Obrotro\" + Session + @"\User\" + path;
        }

        public PolicyValues Set(string key, string name, object value)
        {
            Keep(key);
            using (RegistryKey k = hive.CreateSubKey(key))
            {
                k.SetValue(name, value);
                k.Flush(); // Mono writes a change to its files only seconds later; a program that the test starts reads them at once
            }
            return this;
        }

        /// <summary>Has Dispose put these keys back as they are now (what a test or the code it runs changes in them).</summary>
        public PolicyValues Keep(params string[] keys)
        {
            foreach (string key in keys.Where(key => !kept.ContainsKey(key)))
            {
                using (RegistryKey k = hive.OpenSubKey(key))
                {
                    kept[key] = k?.GetValueNames().ToDictionary(name => name, name => new[] { k.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames), k.GetValueKind(name) });
                }
            }
            return this;
        }

        public void Dispose()
        {
            foreach (var key in kept.Where(key => key.Value != null))
            {
                using (RegistryKey k = hive.CreateSubKey(key.Key))
                {
                    foreach (string name in k.GetValueNames().Where(name => !key.Value.ContainsKey(name)))
                    {
                        k.DeleteValue(name);
                    }
                    foreach (var value in key.Value)
                    {
                        k.SetValue(value.Key, value.Value[0], (RegistryValueKind)value.Value[1]);
                    }
                    k.Flush();
                }
            }
            foreach (string key in kept.Where(key => key.Value == null).Select(key => key.Key))
            {
                hive.DeleteSubKeyTree(key, false);
                Prune(key, hive);
            }
        }

        /// <summary>Removes the key, and the keys above it, as far as they are empty.</summary>
        public static void Prune(string key, RegistryKey hive = null)
        {
            hive = hive ?? Registry.LocalMachine;
            for (; key.Length > 0; key = key.Substring(0, Math.Max(0, key.LastIndexOf('\\'))))
            {
                using (RegistryKey k = hive.OpenSubKey(key))
                {
                    if (k != null && (k.ValueCount > 0 || k.SubKeyCount > 0))
                    {
                        break;
                    }
                }
                try { hive.DeleteSubKey(key, false); }
                catch (System.IO.IOException) { break; } // another test's key appeared under it meanwhile
            }
        }
    }
}
