namespace Obrotro.MetaInstaller
{
    using System;
    using System.Globalization;
    using Microsoft.Win32;

    /// <summary>
    /// Results of a version-history entry.
    /// </summary>
    public static class HistoryEntryResults
    {
        public const string SUCCESS = "SUCCESS";
        public const string FAILED = "FAILED";
    }

    /// <summary>
    /// The version repository: the installed product's version, its components' versions and the history of its
    /// installs and upgrades, kept under HKLM\SOFTWARE\Obrotro\VersionRepository\&lt;product&gt;.
    /// </summary>
    public static class VersionRepositoryManage
    {
        private const string RepositoryKey = @"SOFTWARE\Obrotro\VersionRepository";

        public static void CreateVersionRepository() => Registry.LocalMachine.CreateSubKey(RepositoryKey)?.Dispose();

        public static void DestroyVersionRepository(bool force)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(RepositoryKey))
            {
                if (key == null || (!force && key.SubKeyCount > 0))
                {
                    return;
                }
            }

            Registry.LocalMachine.DeleteSubKeyTree(RepositoryKey, false);
        }

        public static void AddUpdateProductVersionEntry(string product, string version) => SetValue(product, "Version", version);

        public static void RemoveProductVersionEntry(string product) => Registry.LocalMachine.DeleteSubKeyTree(RepositoryKey + "\\" + product, false);

        public static void AddUpdateComponentVersionEntry(string product, string component, string version) => SetValue(product + @"\Components", component, version);

        public static void RemoveComponentVersionEntry(string product, string component)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(RepositoryKey + "\\" + product + @"\Components", true))
            {
                key?.DeleteValue(component, false);
            }
        }

        public static void InitHistoryEntry(string product, string entry, string description, DateTime timestamp, string[] components, string processName)
        {
            string history = product + @"\History\" + entry;
            SetValue(history, "Description", description);
            SetValue(history, "Timestamp", timestamp.ToString("o", CultureInfo.InvariantCulture));
            SetValue(history, "Components", string.Join(";", components));
            SetValue(history, "Process", processName);
        }

        public static void UpdateHistoryEntry(string product, string entry, string result) => SetValue(product + @"\History\" + entry, "Result", result);

        private static void SetValue(string subKey, string name, string value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(RepositoryKey + "\\" + subKey))
            {
                key.SetValue(name, value);
            }
        }
    }
}
