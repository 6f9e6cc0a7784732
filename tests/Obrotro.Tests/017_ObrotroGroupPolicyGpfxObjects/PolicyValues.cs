namespace Obrotro.Tests.Accessors
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Win32;

    /// <summary>
    /// Writes registry values (HKLM unless another hive is given) for one test and, at Dispose, puts back what was
    /// there before: the values it set, the keys it named with New, and the keys left empty. Tests using it run one
    /// at a time (in [Collection("Registry")] or another collection that is not run in parallel).
    /// </summary>
    internal sealed class PolicyValues : IDisposable
    {
        /// <summary>A session number of this test run, so its policy keys are its own.</summary>
        public static readonly int Session = 70000 + new Random().Next(20000);

        /// <summary>The firewall stand-in's service, which each ServiceController that the code makes enters.</summary>
        public const string FirewallService = @"SYSTEM\CurrentControlSet\Services\MpsSvc";

        private readonly RegistryKey hive;
        private readonly List<string[]> written = new List<string[]>();
        private readonly List<object> before = new List<object>();
        private readonly List<string> created = new List<string>();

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
            using (RegistryKey k = hive.CreateSubKey(key))
            {
                before.Add(k.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames));
                k.SetValue(name, value);
                k.Flush(); // Mono writes a change to its files only seconds later; a program that the test starts reads them at once
            }
            written.Add(new[] { key, name });
            return this;
        }

        /// <summary>Has Dispose delete these keys, with all under them, where they are missing now.</summary>
        public PolicyValues New(params string[] keys)
        {
            foreach (string key in keys)
            {
                using (RegistryKey k = hive.OpenSubKey(key))
                {
                    if (k == null)
                    {
                        created.Add(key);
                    }
                }
            }
            return this;
        }

        public void Dispose()
        {
            for (int i = written.Count - 1; i >= 0; i--)
            {
                using (RegistryKey k = hive.OpenSubKey(written[i][0], true))
                {
                    if (before[i] == null)
                        k?.DeleteValue(written[i][1], false);
                    else
                        k?.SetValue(written[i][1], before[i]);
                    k?.Flush();
                }
            }
            created.ForEach(key => hive.DeleteSubKeyTree(key, false));
            written.ForEach(value => Prune(value[0], hive));
            created.ForEach(key => Prune(key, hive));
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
