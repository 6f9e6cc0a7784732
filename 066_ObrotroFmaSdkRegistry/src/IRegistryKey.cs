/*
 * Declares the operations on one open registry key: opening or creating subkeys, reading, writing
 * and deleting values and subkeys, listing names, and blocking until the key changes.
 * Win32RegistryKey implements it, and a key that is closed or disposed rejects further calls
 * there.
 */
namespace Obrotro.Fma.Sdk.Registry
{
    using System;
    using Microsoft.Win32;
    using System.Security.AccessControl;

    public interface IRegistryKey : IDisposable
    {
        IRegistryKey CreateSubkey(string name);
        IRegistryKey OpenSubkey(string subkeyName);
        IRegistryKey OpenSubkey(string subkeyName, bool writable);

        object GetValue(string valueName);
        object GetValue(string valueName, object defaultValue);
        object GetValue(string valueName, object defaultValue, RegistryValueOptions options);
        RegistryValueKind GetValueKind(string valueName);

        void SetValue(string valueName, object value);
        void SetValue(string valueName, object value, RegistryValueKind valueKind);

        void DeleteValue(string valueName);
        void DeleteSubkey(string subkeyName);
        void DeleteSubkeyTree(string subkeyName);

        string Name { get; }
        void Close();
        /// <summary>
        /// In Win32RegistryKey this blocks until the key changes (true) or until AbortWait or Close
        /// signals it (false).
        /// </summary>
        bool WaitForKeyValuesChange(bool watchSubtree, RegistryNotifyFilters filter);
        void AbortWait();

        string[] GetSubkeyNames();
        string[] GetValueNames();
    }
}
