namespace Obrotro.Fma.Sdk.Registry
{
    using System;

    using Microsoft.Win32;

    /// <summary>
    /// Win32Registry
    /// </summary>
    public class Win32Registry : IRegistry, IDisposable
    {
        /// <summary>
        /// Each hive key is created on first access and kept until Dispose, so every property
        /// returns the same instance each time.
        /// </summary>
        private IRegistryKey classesRoot;
        private IRegistryKey currentConfig;
        private IRegistryKey currentUser;
        /// <summary>
        /// No property ever assigns this field; Dispose still checks it so every field gets the
        /// same teardown.
        /// </summary>
        private IRegistryKey dynamicData;
        /// <summary>
        /// DebugSupport uses a fresh Win32Registry in a using block, so this key is disposed
        /// together with that instance.
        /// </summary>
        private IRegistryKey localMachine;
        private IRegistryKey performanceData;
        private IRegistryKey users;

        /// <summary>
        /// Gets a read/write 'HKEY_CLASSES_ROOT' registry hive
        /// </summary>
        public IRegistryKey ClassesRoot
        {
            get
            {
                // The lazy creation has no lock, so two threads reading the property together may
                // each build a key.
                if (this.classesRoot == null)
                {
                    this.classesRoot = new Win32RegistryKey(
                        Win32RegistryKey.RegistryRoot.ClassesRoot);
                }

                return this.classesRoot;
            }
        }

        /// <summary>
        /// Gets a read/write 'HKEY_CURRENT_CONFIG' registry hive
        /// </summary>
        public IRegistryKey CurrentConfig
        {
            get
            {
                if (this.currentConfig == null)
                {
                    this.currentConfig = new Win32RegistryKey(
                        Win32RegistryKey.RegistryRoot.CurrentConfig);
                }

                return this.currentConfig;
            }
        }

        /// <summary>
        /// Gets a read/write 'HKEY_CURRENT_USER' registry hive
        /// </summary>
        public IRegistryKey CurrentUser
        {
            get
            {
                if (this.currentUser == null)
                {
                    this.currentUser = new Win32RegistryKey(
                        Win32RegistryKey.RegistryRoot.CurrentUser);
                }

                return this.currentUser;
            }
        }
        
        /// <summary>
        /// Gets a read/write 'HKEY_LOCAL_MACHINE' registry hive
        /// </summary>
        public IRegistryKey LocalMachine
        {
            get
            {
                if (this.localMachine == null)
                {
                    this.localMachine = new Win32RegistryKey(
                        Win32RegistryKey.RegistryRoot.LocalMachine);
                }

                return this.localMachine;
            }
        }
        
        /// <summary>
        /// Gets a read/write 'HKEY_PERFORMANCE_DATA' registry hive
        /// </summary>
        public IRegistryKey PerformanceData
        {
            get
            {
                if (this.performanceData == null)
                {
                    this.performanceData = new Win32RegistryKey(
                        Win32RegistryKey.RegistryRoot.PerformanceData);
                }

                return this.performanceData;
            }
        }
        
        /// <summary>
        /// Gets a read/write 'HKEY_USERS' registry hive
        /// </summary>
        public IRegistryKey Users
        {
            get
            {
                if (this.users == null)
                {
                    this.users = new Win32RegistryKey(
                        Win32RegistryKey.RegistryRoot.Users);
                }

                return this.users;
            }
        }
        
        /// <summary>
        /// Retrieves the value associated with the specified name, in the specified registry key. If the name is not found in the specified key, returns the default value you provide, or null if the specified key does not exist.
        /// </summary>
        /// <param name="keyName">name of registry key</param>
        /// <param name="valueName">item to retrieve.</param>
        /// <param name="defaultValue">default value to return if not found or an error occurs</param>
        /// <returns>the retrieved value</returns>
        public object GetValue(string keyName, string valueName, object defaultValue)
        {
            // keyName must start with a hive name; the static registry call returns null if the
            // named key does not exist, and defaultValue if only the value is missing.
            return Microsoft.Win32.Registry.GetValue(keyName, valueName, defaultValue);
        }

        /// <summary>
        /// Sets the specified name/value pair on the specified registry key. If the specified key does not exist it is created.
        /// </summary>
        /// <param name="keyName">name of registry key</param>
        /// <param name="valueName">item to retrieve.</param>
        /// <param name="value">value to put in registry</param>
        public void SetValue(string keyName, string valueName, object value)
        {
            // The static registry call creates keyName when it is missing, so a write never fails
            // for lack of the key.
            Microsoft.Win32.Registry.SetValue(keyName, valueName, value);
        }

        /// <summary>
        /// Sets the specified name/value pair on the specified registry key. If the specified key does not exist it is created.
        /// </summary>
        /// <param name="keyName">name of registry key</param>
        /// <param name="valueName">item to retrieve.</param>
        /// <param name="value">value to put in registry</param>
        /// <param name="valueKind">The type of registry value to store.</param>
        public void SetValue(string keyName, string valueName, object value, RegistryValueKind valueKind)
        {
            // valueKind fixes the stored registry type instead of letting it be inferred from the
            // runtime type of value.
            Microsoft.Win32.Registry.SetValue(keyName, valueName, value, valueKind);
        }

        /// <summary>
        /// Implements the IDisposable interface
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// Closes the key and flushes it to disk if the contents have been modified.
        /// </summary>
        /// <param name="disposing">true to dispose, false otherwise</param>
        protected virtual void Dispose(bool disposing)
        {
            // Only the managed path releases hive keys; the finalizer path (false) leaves them to
            // their own finalization.
            if (disposing)
            {
                if (this.classesRoot != null)
                {
                    this.classesRoot.Dispose();
                    // Fields are cleared after disposal, so a repeated Dispose does nothing and a
                    // later property read builds a new key.
                    this.classesRoot = null;
                }

                if (this.currentConfig != null)
                {
                    this.currentConfig.Dispose();
                    this.currentConfig = null;
                }

                if (this.currentUser != null)
                {
                    this.currentUser.Dispose();
                    this.currentUser = null;
                }

                if (this.dynamicData != null)
                {
                    this.dynamicData.Dispose();
                    this.dynamicData = null;
                }

                if (this.localMachine != null)
                {
                    this.localMachine.Dispose();
                    this.localMachine = null;
                }

                if (this.performanceData != null)
                {
                    this.performanceData.Dispose();
                    this.performanceData = null;
                }

                if (this.users != null)
                {
                    this.users.Dispose();
                    this.users = null;
                }
            }
        }
    }
}
