namespace Obrotro.Tests.Accessors
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Win32;

    /// <summary>
    /// Writes HKLM values for one accessor test and removes them, and the keys left empty, again.
    /// Tests using it belong to [Collection("Registry")].
    /// </summary>
    internal sealed class PolicyValues : IDisposable
    {
        /// <summary>A session number of this test run, so its policy keys are its own.</summary>
        public static readonly int Session = 70000 + new Random().Next(20000);

        private readonly List<string[]> written = new List<string[]>();

        /// <summary>The session's user policy key of a Path.</summary>
        public static string User(string path)
        {
            return @"Software\Policies\Obrotro\" + Session + @"\User\" + path;
        }

        public PolicyValues Set(string key, string name, object value)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
            {
                k.SetValue(name, value);
            }
            written.Add(new[] { key, name });
            return this;
        }

        public void Dispose()
        {
            foreach (string[] value in written)
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(value[0], true))
                {
                    k?.DeleteValue(value[1], false);
                }
            }
            foreach (string[] value in written)
            {
                // Removes the keys left empty, up to Software.
                for (string key = value[0]; key.Contains("\\"); key = key.Substring(0, key.LastIndexOf('\\')))
                {
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key))
                    {
                        if (k != null && (k.ValueCount > 0 || k.SubKeyCount > 0))
                        {
                            break;
                        }
                    }
                    try { Registry.LocalMachine.DeleteSubKey(key, false); }
                    catch (System.IO.IOException) { break; } // another test's key appeared under it meanwhile
                }
            }
        }
    }
}
