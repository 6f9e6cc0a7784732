namespace Obrotro.Fma.Sdk.Registry
{
    using System;
    using Microsoft.Win32;

    /// <summary>
    /// Used to specify how cached we want the registry value.
    /// </summary>
    public enum RegistryAccessCacheSetting
    {
        /// <summary>
        /// We want to read the value only once.  This kind of access is not premitted for writing.
        /// </summary>
        Once,
        
        /// <summary>
        /// Let the RegistryAccess object choose how often to read.  Not
        /// permitted for writing.
        /// </summary>
        Automatic,
        
        /// <summary>
        /// We don't want to use the cached value.  Each read or write should
        /// actually go to the registry.
        /// </summary>
        AlwaysRead,

        /// <summary>
        /// Kept in the same cache as Automatic reads; starts no watcher of its own.
        /// </summary>
        OneMinuteCache,
    }

    /// <summary>
    /// Reads and writes values by path under the root set by Initialize, which must be called
    /// first.
    /// </summary>
    public interface IRegistryAccess : IDisposable
    {
        /// <summary>
        /// policyRegistryRootPath may be null when group policy is not used.
        /// </summary>
        void Initialize(string registryRootPath, string policyRegistryRootPath, bool writable);
        object ReadValue(string valuePath, RegistryAccessCacheSetting cache);
        /// <summary>
        /// defaultValue is returned in place of a missing value.
        /// </summary>
        object ReadValue(string valuePath, RegistryAccessCacheSetting cache, object defaultValue);
        void WriteValue(string valuePath, object value, RegistryValueKind kind);
        string[] GetKeys();
        void CreateKey(string name);
    }
}
