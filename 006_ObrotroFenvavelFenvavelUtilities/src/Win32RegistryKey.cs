using System;
using Obrotro.Fma.Sdk.Registry;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using Obrotro.Diagnostics;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Collections.Generic;

namespace Obrotro.Fenvavel.FenvavelUtilities
{
    /// <summary>
    /// An implementation of <see cref="IRegistryKey"/> using the Win32 API.
    /// </summary>
    internal class Win32RegistryKey : IRegistryKey
    {
        /// <summary>
        /// Minimum logging level for minor logging messages (non-errors)
        /// </summary>
        private const int LogLevel = 10;

        /// <summary>
        /// Registry root definitions.
        /// </summary>
        internal enum RegistryRoot
        {
            ClassesRoot = 0,
            CurrentConfig,
            CurrentUser,
            DynamicData,
            LocalMachine,
            PerformanceData,
            Users,
        }

        // Used to signal the WaitForKeyValuesChange function to terminate. 
        AutoResetEvent m_CloseEvent = new AutoResetEvent(false);

        /// <summary>
        /// Both handles refer to the same key: the managed one serves value and subkey operations,
        /// the native one is used only for change notification.
        /// </summary>
        private RegistryKey m_Key;
        /// <summary>
        /// Set to null by Close without being disposed; handles this class opened are released
        /// later by the SafeHandle finalizer.
        /// </summary>
        private NativeMethods.SafeRegistryHandle m_NativeKeyHandle;

        /// <summary>
        /// the object used to synchronize access to m_Key
        /// </summary>
        private readonly object m_LockObject = new object();

        /// <summary>
        /// Creates an instance of a <see cref="Win32RegistryKey"/> for a predefined registry root.
        /// </summary>
        /// <param name="root">The predefined registry root to use.</param>
        internal Win32RegistryKey(RegistryRoot root)
        {
            // DynamicData has no case here, so it reaches the default branch and throws.
            RegistryKey key;
            NativeMethods.SafeRegistryHandle nativeKey;
            switch (root)
            {
                case RegistryRoot.ClassesRoot:
                    key = Registry.ClassesRoot;
                    // The predefined root handles are passed with ownsHandle false, so
                    // ReleaseHandle never calls RegCloseKey on them.
                    nativeKey = new NativeMethods.SafeRegistryHandle(NativeMethods.HKEY_CLASSES_ROOT, false);
                    break;
                case RegistryRoot.CurrentConfig:
                    key = Registry.CurrentConfig;
                    nativeKey = new NativeMethods.SafeRegistryHandle(NativeMethods.HKEY_CURRENT_CONFIG, false);
                    break;
                case RegistryRoot.CurrentUser:
                    key = Registry.CurrentUser;
                    nativeKey = new NativeMethods.SafeRegistryHandle(NativeMethods.HKEY_CURRENT_USER, false);
                    break;
                case RegistryRoot.LocalMachine:
                    key = Registry.LocalMachine;
                    nativeKey = new NativeMethods.SafeRegistryHandle(NativeMethods.HKEY_LOCAL_MACHINE, false);
                    break;
                case RegistryRoot.PerformanceData:
                    key = Registry.PerformanceData;
                    nativeKey = new NativeMethods.SafeRegistryHandle(NativeMethods.HKEY_PERFORMANCE_DATA, false);
                    break;
                case RegistryRoot.Users:
                    key = Registry.Users;
                    nativeKey = new NativeMethods.SafeRegistryHandle(NativeMethods.HKEY_USERS, false);
                    break;
                default:
                    throw new ArgumentException("Unrecognised registry root");
            }
            m_Key = key;
            m_NativeKeyHandle = nativeKey;
        }

        /// <summary>
        /// Create an instance. Not public. For public interface, see <see cref="IRegistryKey"/>.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="nativeKey"></param>
        private Win32RegistryKey(RegistryKey key, NativeMethods.SafeRegistryHandle nativeKey)
        {
            // Both handles are required because every instance method assumes a managed key and a
            // native handle exist together.
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            if (nativeKey == null)
            {
                throw new ArgumentNullException("nativeKey");
            }
            m_Key = key;
            m_NativeKeyHandle = nativeKey;
        }

        /// <summary>
        /// Factory method for creating a <see cref="Win32RegistryKey"/> wrapping a 
        /// real or undefined registry key.
        /// </summary>
        /// <param name="subKey"></param>
        /// <returns></returns>
        private static Win32RegistryKey WrapRegistryKey(
            RegistryKey subKey, 
            NativeMethods.SafeRegistryHandle nativeSubKey)
        {
            // A missing subkey yields null rather than a wrapper, so callers must test the result
            // of OpenSubkey for null.
            return (subKey == null || nativeSubKey == null) ? null : new Win32RegistryKey(subKey, nativeSubKey);
        }

        #region IRegistryKey Members

        /// <summary>
        /// <see cref="IRegistryKey.CreateSubkey(string)"/>
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public IRegistryKey CreateSubkey(string name)
        {
            // An empty name returns this same instance, not a new key, so closing the result also
            // closes this key.
            if (String.IsNullOrEmpty(name))
            {
                return this;
            }
            lock (m_LockObject)
            {
                // Check that we have not been closed
                if (m_Key == null)
                {
                    throw new ObjectDisposedException("key");
                }

                // The managed call creates the key if absent; the native open that follows then
                // finds it under the same name.
                RegistryKey subkey = m_Key.CreateSubKey(name);
                NativeMethods.SafeRegistryHandle nativeSubKey;
                // The native handle is opened with read rights only, which include Notify, as
                // WaitForKeyValuesChange requires.
                uint nativeResult = NativeMethods.RegOpenKeyEx(m_NativeKeyHandle, name, 0,
                    NativeMethods.RegistryAccessRights.Read, out nativeSubKey);
                if (nativeResult != NativeMethods.ERROR_SUCCESS)
                {
                    throw new System.ArgumentException(String.Format(CultureInfo.InvariantCulture,
                        "Native registry subkey '{0}' open failed: {1}", name, nativeResult), "name");
                }

                return WrapRegistryKey(subkey, nativeSubKey);
            }
        }

        /// <summary>
        /// <see cref="IRegistryKey.CreateSubkey(string,bool)"/>
        /// </summary>
        /// <param name="name"></param>
        /// <param name="volatileKey"></param>
        /// <returns></returns>
        public IRegistryKey CreateSubkey(String name, bool volatileKey)
        {
            if (String.IsNullOrEmpty(name))
            {
                return this;
            }
            lock (m_LockObject)
            {
                // Check that we have not been closed
                if (m_Key == null)
                {
                    throw new ObjectDisposedException("key");
                }

                // ReadWriteSubTree lets the returned key be written; a volatile key is not kept
                // when the machine restarts.
                RegistryKey subkey = m_Key.CreateSubKey(name, RegistryKeyPermissionCheck.ReadWriteSubTree, volatileKey ? RegistryOptions.Volatile : RegistryOptions.None);
                NativeMethods.SafeRegistryHandle nativeSubKey;
                uint nativeResult = NativeMethods.RegOpenKeyEx(m_NativeKeyHandle, name, 0,
                    NativeMethods.RegistryAccessRights.Read, out nativeSubKey);
                if (nativeResult != NativeMethods.ERROR_SUCCESS)
                {
                    throw new System.ArgumentException(String.Format(CultureInfo.InvariantCulture,
                        "Native registry subkey '{0}' open failed: {1}", name, nativeResult), "name");
                }

                return WrapRegistryKey(subkey, nativeSubKey);
            }
        }

        /// <summary>
        /// <see cref="IRegistryKey.OpenSubkey(string)"/>
        /// </summary>
        /// <param name="subkeyName"></param>
        /// <returns></returns>
        public IRegistryKey OpenSubkey(string subkeyName)
        {
            return OpenSubkey(subkeyName, false);
        }

        /// <summary>
        /// <see cref="IRegistryKey.OpenSubkey(string,bool)"/>
        /// </summary>
        /// <param name="subkeyName"></param>
        /// <param name="writable"></param>
        /// <returns></returns>
        public IRegistryKey OpenSubkey(string subkeyName, bool writable)
        {
            // As in CreateSubkey, an empty name returns this instance rather than a new one.
            if (String.IsNullOrEmpty(subkeyName))
            {
                return this;
            }
            lock (m_LockObject)
            {
                // Check that we have not been closed
                if (m_Key == null)
                {
                    throw new ObjectDisposedException("key");
                }

                if (writable)
                {
                    if (Log.IsEnabled(Trace.Category.Utilities, LogLevel))
                    {
                        Log.TraceEntryExit("RegistryKey.OpenSubkey, open writable, key is '{0}', subkey is '{1}'", m_Key.Name, subkeyName);
                    }
                }

                RegistryKey subkey = m_Key.OpenSubKey(subkeyName, writable);
                NativeMethods.SafeRegistryHandle nativeSubKeySafeHandle = null;
                // The native handle is opened only when the managed key exists, so a missing
                // subkey gives null, not an exception.
                if (subkey != null)
                {
                    uint nativeResult = NativeMethods.RegOpenKeyEx(m_NativeKeyHandle, subkeyName, 0,
                        NativeMethods.RegistryAccessRights.Read, out nativeSubKeySafeHandle);

                    if (nativeResult != NativeMethods.ERROR_SUCCESS)
                    {
                        Log.TraceErr("RegistryKey.OpenSubkey failed, key is '{0}', subkey is '{1}', native error {2} ", m_Key.Name, subkeyName, nativeResult);
                        throw new System.ArgumentException(String.Format(CultureInfo.InvariantCulture,
                            "Native registry subkey '{0}' of '{1}' open failed: {2}", subkeyName, m_Key.Name, nativeResult), "subkeyName");
                    }
                    if (Log.IsEnabled(Trace.Category.Utilities, LogLevel))
                    {
                        Log.TraceMsg("RegistryKey.OpenSubkey success, key is '{0}', subkey is '{1}'", m_Key.Name, subkeyName);
                    }
                }

                return WrapRegistryKey(subkey, nativeSubKeySafeHandle);
            }
        }

        /// <summary>
        /// <see cref="IRegistryKey.GetValue(string)"/>
        /// </summary>
        /// <param name="valueName"></param>
        /// <returns></returns>
        public object GetValue(string valueName)
        {
            lock (m_LockObject)
            {
                // Check that we have not been closed
                if (m_Key == null)
                {
                    throw new ObjectDisposedException("key");
                }
                return m_Key.GetValue(valueName);
            }
        }

        /// <summary>
        /// <see cref="IRegistryKey.GetValue(string,object)"/>
        /// </summary>
        /// <param name="valueName"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public object GetValue(string valueName, object defaultValue)
        {
            lock (m_LockObject)
            {
                // Check that we have not been closed
                if (m_Key == null)
                {
                    throw new ObjectDisposedException("key");
                }
                return m_Key.GetValue(valueName, defaultValue);
            }
        }

        /// <summary>
        /// <see cref="IRegistryKey.GetValue(string,object,Microsoft.Win32.RegistryValueOptions)"/>
        /// </summary>
        /// <param name="valueName"></param>
        /// <param name="defaultValue"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public object GetValue(string valueName, object defaultValue, RegistryValueOptions options)
        {
            lock (m_LockObject)
            {
                // Check that we have not been closed
                if (m_Key == null)
                {
                    throw new ObjectDisposedException("key");
                }
                return m_Key.GetValue(valueName, defaultValue, options);
            }
        }

        /// <summary>
        /// <see cref="IRegistryKey.GetValueKind(string)"/>
        /// </summary>
        /// <param name="valueName"></param>
        /// <returns></returns>
        public Microsoft.Win32.RegistryValueKind GetValueKind(string valueName)
        {
            lock (m_LockObject)
            {
                // Check that we have not been closed
                if (m_Key == null)
                {
                    throw new ObjectDisposedException("key");
                }
                return m_Key.GetValueKind(valueName);
            }
        }

        /// <summary>
        /// <see cref="IRegistryKey.SetValue(string,object)"/>
        /// </summary>
        /// <param name="valueName"></param>
        /// <param name="value"></param>
        public void SetValue(string valueName, object value)
        {
            lock (m_LockObject)
            {
                // Check that we have not been closed
                if (m_Key == null)
                {
                    throw new ObjectDisposedException("key");
                }
                m_Key.SetValue(valueName, value);
            }
        }

        /// <summary>
        /// <see cref="IRegistryKey.SetValue(string,object,Microsoft.Win32.RegistryValueKind)"/>
        /// </summary>
        /// <param name="valueName"></param>
        /// <param name="value"></param>
        /// <param name="valueKind"></param>
        public void SetValue(string valueName, object value, Microsoft.Win32.RegistryValueKind valueKind)
        {
            lock (m_LockObject)
            {
                // Check that we have not been closed
                if (m_Key == null)
                {
                    throw new ObjectDisposedException("key");
                }
                m_Key.SetValue(valueName, value, valueKind);
            }
        }

        /// <summary>
        /// <see cref="IRegistryKey.DeleteValue(string)"/>
        /// </summary>
        /// <param name="valueName"></param>
        public void DeleteValue(string valueName)
        {
            lock (m_LockObject)
            {
                // Check that we have not been closed
                if (m_Key == null)
                {
                    throw new ObjectDisposedException("key");
                }
                m_Key.DeleteValue(valueName);
            }
        }

        public void DeleteSubkey(string subkeyName)
        {
            lock (m_LockObject)
            {
                // Check that we have not been closed
                if (m_Key == null)
                {
                    throw new ObjectDisposedException("key");
                }
                m_Key.DeleteSubKey(subkeyName);
            }
        }

        public void DeleteSubkeyTree(string subkeyName)
        {
            lock (m_LockObject)
            {
                // Check that we have not been closed
                if (m_Key == null)
                {
                    throw new ObjectDisposedException("key");
                }
                m_Key.DeleteSubKeyTree(subkeyName);
            }
        }

        public void DeleteSubkeyTree(string subkeyName, bool throwOnMissingValue)
        {
            lock (m_LockObject)
            {
                // Check that we have not been closed
                if (m_Key == null)
                {
                    throw new ObjectDisposedException("key");
                }
                m_Key.DeleteSubKeyTree(subkeyName, throwOnMissingValue);
            }
        }

        /// <summary>
        /// &lt;see cref="IRegistryKey.AbortWait"/&gt;.
        /// </summary>
        public void AbortWait()
        {
            // Unlike the other members this checks the event, not m_Key, so it still works after
            // Close until Dispose.
            lock(m_LockObject)
            {
                // Check that we have not been closed
                if (m_CloseEvent == null)
                {
                    throw new ObjectDisposedException("key");
                }

                m_CloseEvent.Set();
            }
        }

        /// <summary>
        /// &lt;see cref="IRegistryKey.Close"/&gt;.
        /// </summary>
        public void Close()
        {
            lock (m_LockObject)
            {
                // Check that we have not been closed
                if (m_Key == null)
                {
                    throw new ObjectDisposedException("key");
                }
                if (Log.IsEnabled(Trace.Category.Utilities, LogLevel))
                {
                    Log.TraceEntryExit("Win32RegistryKey.Close() for '{0}'", m_Key.Name);
                }

                // The handle is set to null before the key closes; the order with m_Key matters
                // only inside the lock.
                m_NativeKeyHandle = null;
                m_Key.Close();
                m_Key = null;

                // Stop monitoring for a registry value change, if we've started that
                m_CloseEvent.Set();
            }
        }

        /// <summary>
        /// <see cref="IRegistryKey.WaitForKeyValuesChange"/>.
        /// </summary>
        public bool WaitForKeyValuesChange(bool watchSubtree, RegistryNotifyFilters filter)
        {
            string keyName;
            // This per-call event is never disposed in this method.
            AutoResetEvent eventKeyValuesChanged = new AutoResetEvent(false);
            int waitResult;
            
            lock (m_LockObject)
            {
                // Check that we have not been closed
                if (m_Key == null)
                {
                    throw new ObjectDisposedException("key");
                }
                keyName = m_Key.Name;
                if (Log.IsEnabled(Trace.Category.Utilities, LogLevel))
                {
                    Log.TraceEntryExit("WaitForKeyValuesChange for registry key '{0}'", keyName);
                }

                // Watch for a changes in registry key values. This will stop once
                // the method returns.
                uint nativeResult = m_NativeKeyHandle.RegNotifyChangeKeyValue(watchSubtree,
                        filter,
                        eventKeyValuesChanged,
                        true);
                if (nativeResult != NativeMethods.ERROR_SUCCESS)
                {
                    // A deleted key gets its own exception type so callers can tell it apart from
                    // other failures.
                    if (nativeResult == NativeMethods.ERROR_KEY_DELETED)
                    {
                        throw new RegKeyDeletedException("Failed to monitor for Registry Change. " + 
                            "Encountered system error code ERROR_KEY_DELETED");
                    }

                    throw new System.InvalidOperationException(String.Format(CultureInfo.InvariantCulture, 
                        "Failed to monitor for Registry Change, error {0}", nativeResult));
                }
            }

            // The order is significant: index 0 is the close event and index 1 the change event,
            // and the result test relies on it.
            List<WaitHandle> wHandles = new List<WaitHandle>(2){m_CloseEvent, eventKeyValuesChanged};
            
            // We're going to poll in a loop rather than rely on the infinite timeout. This 
            // gives us an opportunity to write to the log at level 10 that we're still waiting.
            // Without this polling it can appear that the application is deadlocked when it
            // is in fact just waiting for a registry key to change. Setting m_CloseEvent will
            // terminate any outstanding wait.
            do
            {
                // Block until any one of the event handles is triggered.
                waitResult = WaitHandle.WaitAny(wHandles.ToArray(), 10000, false);
            } while (waitResult == WaitHandle.WaitTimeout);
            
            // True only for a change; a close or abort gives false.
            bool regKeyValueChangeDetected = waitResult == 1;
            if (Log.IsEnabled(Trace.Category.Utilities, LogLevel))
            {
                Log.TraceEntryExit("WaitForKeyValuesChange exit for registry key '{0}', result {1}", 
                    keyName, regKeyValueChangeDetected);
            }
            return regKeyValueChangeDetected;
        }

        /// <summary>
        /// <see cref="IRegistryKey.GetSubkeyNames"/>.
        /// </summary>
        /// <returns>Names of all of the subkeys of this registry key.</returns>
        public string[] GetSubkeyNames()
        {
            lock(m_LockObject)
            {
                // Check that we have not been closed
                if (m_Key == null)
                {
                    throw new ObjectDisposedException("key");
                }
                // Pass through
                return m_Key.GetSubKeyNames();
            }
        }

        /// <summary>
        /// <see cref="IRegistryKey.GetValueNames"/>.
        /// </summary>
        /// <returns>The names of all of the values of this registry key.</returns>
        public string[] GetValueNames()
        {
            lock (m_LockObject)
            {
                // Check that we have not been closed
                if (m_Key == null)
                {
                    throw new ObjectDisposedException("key");
                }
                // Pass through
                return m_Key.GetValueNames();
            }
        }

        /// <summary>
        /// <see cref="IRegistryKey.Name"/>.
        /// </summary>
        public string Name
        {
            get 
            {
                lock (m_LockObject)
                {
                    // Check that we have not been closed
                    if (m_Key == null)
                    {
                        throw new ObjectDisposedException("key");
                    }
                    return m_Key.Name;
                }
            }
        }

        #endregion

        #region Object Overrides (Equals, GetHashCode, ToString)

        /// <summary>
        /// Equals implementation.
        /// </summary>
        /// <param name="obj">Object for comparison.</param>
        /// <returns>True if the objects are considered equal.</returns>
        /// <seealso cref="Object.Equals"/>
        public override bool Equals(object obj)
        {
            // Comparing with this first makes an instance equal to itself even after it has been
            // closed.
            if (this == obj)
            {
                return true;
            }

            Win32RegistryKey other = obj as Win32RegistryKey;

            // Compare the inner object
            return other != null && Object.Equals(m_Key, other.m_Key);
        }

        /// <summary>
        /// Generate a hash code for this object.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Throws once closed, so a closed key cannot be hashed even though it can still be
            // compared.
            lock (m_LockObject)
            {
                // Check that we have not been closed
                if (m_Key == null)
                {
                    throw new ObjectDisposedException("key");
                }
                // Hash the inner object
                return m_Key.GetHashCode();
            }
        }

        /// <returns>A representation of this object as a string.</returns>
        public override string ToString()
        {
            lock (m_LockObject)
            {
                // If we have not been closed
                if (m_Key != null)
                {
                    // Use the inner object
                    return m_Key.ToString();
                }
                else
                {
                    // Use the base class behaviour
                    return base.ToString();
                }
            }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (m_LockObject)
                {
                    // If we have not been closed
                    if (m_Key != null)
                    {
                        // Close the inner object
                        Close();
                    }

                    // Dispose the event
                    if (m_CloseEvent != null)
                    {
                        // After this, AbortWait throws ObjectDisposedException.
                        m_CloseEvent.Close();
                        m_CloseEvent = null;
                    }
                }
            }
        }

        #endregion

        #region Native Methods

        private static class NativeMethods
        {
            public const uint ERROR_SUCCESS = 0;
            public const uint ERROR_KEY_DELETED = 1018;

            #region Custom SafeRegistryHandle class

            public class SafeRegistryHandle : SafeHandleZeroOrMinusOneIsInvalid
            {
                [DllImport("Advapi32.dll", SetLastError = true, EntryPoint = "RegCloseKey")]
                private static extern int RegCloseKey(IntPtr regKeyHandle);

                public SafeRegistryHandle() : base(true) { }

                public SafeRegistryHandle(IntPtr handle, bool ownsHandle) : base(ownsHandle)
                {
                    this.SetHandle(handle);
                }

                protected override bool ReleaseHandle()
                {
                    // Called only for handles created with ownsHandle true, which here means those
                    // returned by RegOpenKeyEx.
                    return RegCloseKey(this.handle) == ERROR_SUCCESS;
                }

                // Convenience method
                public uint RegNotifyChangeKeyValue(bool watchSubtree,
                        RegistryNotifyFilters notifyFilter,
                        WaitHandle eventHandle,
                        bool asynchronous)
                {
                    return NativeMethods.RegNotifyChangeKeyValue(this, watchSubtree, notifyFilter,
                        eventHandle.SafeWaitHandle, asynchronous);
                }
            }

            [DllImport("Advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern uint RegOpenKeyEx(SafeRegistryHandle regKeyHandle,
                [MarshalAs(UnmanagedType.LPWStr)]string subkey,
                uint options,
                RegistryAccessRights accessRights,
                out SafeRegistryHandle subKeyHandle);

            #endregion

            #region Native structs

            [Flags]
            public enum RegistryAccessRights : int
            {
                Delete = 0x00010000,
                ReadControl = 0x00020000,
                WriteAccessControl = 0x00040000,
                WriteOwner = 0x00080000,
                Synchronize = 0x00100000,

                QueryValue = 0x00000001,
                SetValue = 0x00000002,
                CreateSubKey = 0x00000004,
                EnumerateSubKey = 0x00000008,
                Notify = 0x00000010,
                CreateLink = 0x00000020,

                Wow6464 = 0x00000100,
                Wow6432 = 0x00000200,
                Wow64Res = 0x00000300,

                /// <summary>
                /// Read combines ReadControl, QueryValue, EnumerateSubKey and Notify:
                /// 0x20000|0x1|0x8|0x10 = 0x20019.
                /// </summary>
                Read = ReadControl | QueryValue | EnumerateSubKey | Notify,
                Write = ReadControl | SetValue | CreateSubKey,
            }

            #endregion

            [DllImport("Advapi32.dll", EntryPoint = "RegNotifyChangeKeyValue", SetLastError = true)]
            private static extern uint RegNotifyChangeKeyValue(SafeHandle regKeyHandle,
                [MarshalAs(UnmanagedType.Bool)]bool watchSubtree,
                RegistryNotifyFilters notifyFilter,
                Microsoft.Win32.SafeHandles.SafeWaitHandle eventHandle,
                [MarshalAs(UnmanagedType.Bool)]bool asynchronous);
            
            public static readonly IntPtr HKEY_CLASSES_ROOT = new IntPtr(unchecked((int)0x80000000));
            public static readonly IntPtr HKEY_CURRENT_USER = new IntPtr(unchecked((int)0x80000001));
            public static readonly IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((int)0x80000002));
            public static readonly IntPtr HKEY_USERS = new IntPtr(unchecked((int)0x80000003));
            public static readonly IntPtr HKEY_PERFORMANCE_DATA = new IntPtr(unchecked((int)0x80000004));
            public static readonly IntPtr HKEY_CURRENT_CONFIG = new IntPtr(unchecked((int)0x80000005));
            public static readonly IntPtr HKEY_DYN_DATA = new IntPtr(unchecked((int)0x80000006));
        }

        #endregion
    }
}
