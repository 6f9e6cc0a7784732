/*
 * Implements IRegistry on top of the Windows registry. Each root-hive property creates one
 * Win32RegistryKey on first access and caches it. Dispose releases whichever keys were created and
 * clears the cache, so a later access creates a fresh key. The value methods pass straight through
 * to Microsoft.Win32.Registry.
 */
using System;
using Obrotro.Fma.Sdk.Registry;

namespace Obrotro.Fenvavel.FenvavelUtilities
{
    public class Win32Registry : IRegistry, IDisposable
    {
        public IRegistryKey ClassesRoot
        {
            get {return m_ClassesRoot ?? (m_ClassesRoot = new Win32RegistryKey(Win32RegistryKey.RegistryRoot.ClassesRoot));}
        }

        public IRegistryKey CurrentConfig
        {
            get {return m_CurrentConfig ?? (m_CurrentConfig = new Win32RegistryKey(Win32RegistryKey.RegistryRoot.CurrentConfig));}
        }

        public IRegistryKey CurrentUser
        {
            get {return m_CurrentUser ?? (m_CurrentUser = new Win32RegistryKey(Win32RegistryKey.RegistryRoot.CurrentUser));}
        }

        public IRegistryKey DynData
        {
            get {return m_DynamicData ?? (m_DynamicData = new Win32RegistryKey(Win32RegistryKey.RegistryRoot.DynamicData));}
        }

        public IRegistryKey LocalMachine
        {
            get {return m_LocalMachine ?? (m_LocalMachine = new Win32RegistryKey(Win32RegistryKey.RegistryRoot.LocalMachine));}
        }

        public IRegistryKey PerformanceData
        {
            get {return m_PerformanceData ?? (m_PerformanceData = new Win32RegistryKey(Win32RegistryKey.RegistryRoot.PerformanceData));}
        }

        public IRegistryKey Users
        {
            get {return m_Users ?? (m_Users = new Win32RegistryKey(Win32RegistryKey.RegistryRoot.Users));}
        }

        /// <summary>
        /// These caches stay null until their property is first read.
        /// </summary>
        private IRegistryKey m_ClassesRoot;
        private IRegistryKey m_CurrentConfig;
        private IRegistryKey m_CurrentUser;
        private IRegistryKey m_DynamicData;
        private IRegistryKey m_LocalMachine;
        private IRegistryKey m_PerformanceData;
        private IRegistryKey m_Users;
        
        /// <summary>
        /// keyName is a full path that starts with a hive name, such as
        /// "HKEY_CURRENT_USER\Software\App". The call returns null if the key does not exist and
        /// defaultValue if only the value is missing.
        /// </summary>
        public object GetValue(string keyName, string valueName, object defaultValue)
        {
            return Microsoft.Win32.Registry.GetValue(keyName, valueName, defaultValue);
        }

        /// <summary>
        /// Creates the key if it does not exist, and infers the value kind from the value's type.
        /// </summary>
        public void SetValue(string keyName, string valueName, object value)
        {
            Microsoft.Win32.Registry.SetValue(keyName, valueName, value);
        }

        public void SetValue(string keyName, string valueName, object value, Microsoft.Win32.RegistryValueKind valueKind)
        {
            Microsoft.Win32.Registry.SetValue(keyName, valueName, value, valueKind);
        }

        #region IDisposible Members

        /// <summary>
        /// Suppressing finalization is harmless here because the class has no finalizer, but a
        /// derived class may add one.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="Win32Registry"/>.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if(disposing)
            {
                // Each cached key is disposed and then cleared, so calling Dispose again skips
                // keys that are already released.
                if(m_ClassesRoot != null)
                {
                    m_ClassesRoot.Dispose();
                    m_ClassesRoot = null;
                }

                if(m_CurrentConfig != null)
                {
                    m_CurrentConfig.Dispose();
                    m_CurrentConfig = null;
                }

                if(m_CurrentUser != null)
                {
                    m_CurrentUser.Dispose();
                    m_CurrentUser = null;
                }

                if(m_DynamicData != null)
                {
                    m_DynamicData.Dispose();
                    m_DynamicData = null;
                }

                if(m_LocalMachine != null)
                {
                    m_LocalMachine.Dispose();
                    m_LocalMachine = null;
                }

                if(m_PerformanceData != null)
                {
                    m_PerformanceData.Dispose();
                    m_PerformanceData = null;
                }

                if(m_Users != null)
                {
                    m_Users.Dispose();
                    m_Users = null;
                }
            }
        }

        #endregion
    }
}
