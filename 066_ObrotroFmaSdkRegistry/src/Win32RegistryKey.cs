/*
 * Wraps one registry key in two views of the same path. The managed RegistryKey does all value and
 * subkey work. A native handle with read rights is used only to register change notifications
 * through RegNotifyChangeKeyValue. Root instances come from RegistryRoot, and subkey instances
 * come from CreateSubkey and OpenSubkey, which open both views and pair them. Members serialise on
 * lockObject and treat a null key as closed. WaitForKeyValuesChange registers under the lock but
 * waits outside it, so Close or AbortWait on another thread can take the lock and wake it. Dispose
 * closes the key if it is still open, then closes the event.
 */
namespace Obrotro.Fma.Sdk.Registry
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Runtime.InteropServices;
    using System.Security.AccessControl;
    using System.Threading;
    using Obrotro.Fma.Sdk.Utilities;
    using Microsoft.Win32;
    using Microsoft.Win32.SafeHandles;

    internal class Win32RegistryKey : IRegistryKey
    {
        /// <summary>
        /// Set to null by Close; most members check it under the lock and throw
        /// ObjectDisposedException once it is null.
        /// </summary>
        private RegistryKey key;
        /// <summary>
        /// For roots this wraps a predefined handle that is not owned, so it is never passed to
        /// RegCloseKey; for subkeys it comes from RegOpenKeyEx and is owned.
        /// </summary>
        private NativeMethods.SafeRegistryHandle nativeKeyHandle;
        /// <summary>
        /// Auto-reset: each Set wakes at most one waiting thread, and a Set with no thread waiting
        /// stays signalled, so the next WaitForKeyValuesChange returns false at once.
        /// </summary>
        private AutoResetEvent closeEvent = new AutoResetEvent(false);
        private object lockObject = new object();

        /// <summary>
        /// Maps the enum to the matching static managed root and predefined native handle;
        /// DynamicData and unknown values throw instead.
        /// </summary>
        internal Win32RegistryKey(RegistryRoot root)
        {
            RegistryKey rk;
            NativeMethods.SafeRegistryHandle nativeRoot;
            switch (root)
            {
                case RegistryRoot.ClassesRoot:
                    rk = Microsoft.Win32.Registry.ClassesRoot;
                    nativeRoot = new NativeMethods.SafeRegistryHandle(NativeMethods.HKEY_CLASSES_ROOT, false);
                    break;
                case RegistryRoot.CurrentConfig:
                    rk = Microsoft.Win32.Registry.CurrentConfig;
                    nativeRoot = new NativeMethods.SafeRegistryHandle(NativeMethods.HKEY_CURRENT_CONFIG, false);
                    break;
                case RegistryRoot.CurrentUser:
                    rk = Microsoft.Win32.Registry.CurrentUser;
                    nativeRoot = new NativeMethods.SafeRegistryHandle(NativeMethods.HKEY_CURRENT_USER, false);
                    break;

                // Rejected with ArgumentOutOfRangeException, while values outside the enum get
                // ArgumentException from the default branch.
                case RegistryRoot.DynamicData:
                    throw new ArgumentOutOfRangeException("root", root, "DynamicData is not supported");

                case RegistryRoot.LocalMachine:
                    rk = Microsoft.Win32.Registry.LocalMachine;
                    nativeRoot = new NativeMethods.SafeRegistryHandle(NativeMethods.HKEY_LOCAL_MACHINE, false);
                    break;
                case RegistryRoot.PerformanceData:
                    rk = Microsoft.Win32.Registry.PerformanceData;
                    nativeRoot = new NativeMethods.SafeRegistryHandle(NativeMethods.HKEY_PERFORMANCE_DATA, false);
                    break;
                case RegistryRoot.Users:
                    rk = Microsoft.Win32.Registry.Users;
                    nativeRoot = new NativeMethods.SafeRegistryHandle(NativeMethods.HKEY_USERS, false);
                    break;
                default:
                    throw new ArgumentException("Unrecognised registry root", "root");
            }
            key = rk;
            nativeKeyHandle = nativeRoot;
        }

        /// <summary>
        /// Used only for subkeys, so both views must be present; WrapRegistryKey filters out nulls
        /// before calling this.
        /// </summary>
        private Win32RegistryKey(RegistryKey key, NativeMethods.SafeRegistryHandle nativeKey)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            if (nativeKey == null)
            {
                throw new ArgumentNullException("nativeKey");
            }

            this.key = key;
            this.nativeKeyHandle = nativeKey;
        }

        /// <summary>
        /// Returning null instead of throwing lets a missing subkey surface as null, matching the
        /// managed OpenSubKey result.
        /// </summary>
        private static Win32RegistryKey WrapRegistryKey(RegistryKey subKey, NativeMethods.SafeRegistryHandle nativeSubKey)
        {
            if (subKey == null || nativeSubKey == null)
            {
                return null;
            }

            return new Win32RegistryKey(subKey, nativeSubKey);
        }

        /// <summary>
        /// A null or empty name returns this same instance, so disposing the result also disposes
        /// this key. The managed call creates the path or opens it if it exists. The native view is
        /// then opened with Read rights only, and a non-zero status throws ArgumentException
        /// carrying the Win32 code.
        /// </summary>
        public IRegistryKey CreateSubkey(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return this;
            }
            lock (this.lockObject)
            {
                if (this.key == null)
                {
                    throw new ObjectDisposedException("key");
                }
                RegistryKey subKey = this.key.CreateSubKey(name);
                uint wResult;
                NativeMethods.SafeRegistryHandle nativeSubKey;
                wResult = NativeMethods.RegOpenKeyEx(this.nativeKeyHandle, name, 0, NativeMethods.RegistryAccessRights.Read, out nativeSubKey);
                if (wResult != 0)
                {
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Native registry subkey '{0}' open failed: {1}", name, wResult), "name");
                }

                return WrapRegistryKey(subKey, nativeSubKey);
            }
        }

        public IRegistryKey OpenSubkey(string subkeyName)
        {
            return this.OpenSubkey(subkeyName, false);

        }

        /// <summary>
        /// A null or empty name returns this instance. If the managed open finds no subkey it
        /// returns null, the native open is skipped and nativeSubKey stays null, so the method
        /// returns null. The native handle is read-only even when writable is true.
        /// </summary>
        public IRegistryKey OpenSubkey(string subkeyName, bool writable)
        {
            if (string.IsNullOrEmpty(subkeyName))
            {
                return this;
            }
            lock (this.lockObject)
            {
                if (this.key == null)
                {
                    throw new ObjectDisposedException("key");
                }
                if (writable)
                {
                    Log.TraceEntryExit("RegistryKey.OpenSubkey, open writable, key is '{0}', subkey is '{1}'", this.key.Name, subkeyName);
                }
                RegistryKey subKey = this.key.OpenSubKey(subkeyName, writable);
                NativeMethods.SafeRegistryHandle nativeSubKey = null;

                if (subKey != null)
                {
                    uint wResult = NativeMethods.RegOpenKeyEx(this.nativeKeyHandle, subkeyName, 0, NativeMethods.RegistryAccessRights.Read, out nativeSubKey);

                    // The managed subkey exists but its native twin could not be opened, so the
                    // status code is logged and thrown.
                    if (wResult != 0)
                    {
                        Log.TraceErr( "RegistryKey.OpenSubkey failed, key is '{0}', subkey is '{1}', native error {2} ", this.key.Name, subkeyName, wResult);
                        throw new ArgumentException("Native registry subkey '" + subkeyName + "' of '" + this.key.Name + "' open failed: " + wResult, "subkeyName");
                    }
                    else
                    {
                        Log.TraceMsg("RegistryKey.OpenSubkey success, key is '{0}', subkey is '{1}'", this.key.Name, subkeyName);
                    }
                
                }

                return WrapRegistryKey(subKey, nativeSubKey);
            }
        }

        /// <summary>
        /// This and the value, delete and listing members below share one pattern: lock, throw if
        /// closed, then delegate to the managed key, whose results and exceptions pass through.
        /// </summary>
        public object GetValue(string valueName)
        {
            lock (this.lockObject)
            {
                if (this.key == null)
                {
                    throw new ObjectDisposedException("key");
                }
                return this.key.GetValue(valueName);
            }
        }

        public object GetValue(string valueName, object defaultValue)
        {
            lock (this.lockObject)
            {
                if (this.key == null)
                {
                    throw new ObjectDisposedException("key");
                }
                return this.key.GetValue(valueName, defaultValue);
            }
        }

        public object GetValue(string valueName, object defaultValue, RegistryValueOptions options)
        {
            lock (this.lockObject)
            {
                if (this.key == null)
                {
                    throw new ObjectDisposedException("key");
                }
                return this.key.GetValue(valueName, defaultValue, options);
            }
        }

        public RegistryValueKind GetValueKind(string valueName)
        {
            lock (this.lockObject)
            {
                if (this.key == null)
                {
                    throw new ObjectDisposedException("key");
                }
                return this.key.GetValueKind(valueName);
            }
        }

        public void SetValue(string valueName, object value)
        {
            lock (this.lockObject)
            {
                if (this.key == null)
                {
                    throw new ObjectDisposedException("key");
                }
                this.key.SetValue(valueName, value);
            }
        }

        /// <summary>
        /// A key opened with writable false rejects writes through the managed RegistryKey.
        /// </summary>
        public void SetValue(string valueName, object value, RegistryValueKind valueKind)
        {
            lock (this.lockObject)
            {
                if (this.key == null)
                {
                    throw new ObjectDisposedException("key");
                }
                this.key.SetValue(valueName, value, valueKind);
            }
        }

        public void DeleteValue(string valueName)
        {
            lock (this.lockObject)
            {
                if (this.key == null)
                {
                    throw new ObjectDisposedException("key");
                }
                this.key.DeleteValue(valueName);
            }
        }

        public void DeleteSubkey(string subkeyName)
        {
            lock (this.lockObject)
            {
                if (this.key == null)
                {
                    throw new ObjectDisposedException("key");
                }
                // The managed DeleteSubKey refuses a subkey that still has children;
                // DeleteSubkeyTree removes it recursively.
                this.key.DeleteSubKey(subkeyName);
            }
        }

        public void DeleteSubkeyTree(string subkeyName)
        {
            lock (this.lockObject)
            {
                if (this.key == null)
                {
                    throw new ObjectDisposedException("key");
                }
                this.key.DeleteSubKeyTree(subkeyName);
            }
        }

        /// <summary>
        /// Checks the event rather than the key, so it still works after Close and throws only
        /// after Dispose.
        /// </summary>
        public void AbortWait()
        {
            lock (this.lockObject)
            {
                if (this.closeEvent == null)
                {
                    throw new ObjectDisposedException("key");
                }

                this.closeEvent.Set();
            }
        }

        /// <summary>
        /// Nulling the key marks the instance closed, so a second Close throws. Setting the event
        /// last wakes a thread blocked in WaitForKeyValuesChange, which then returns false.
        /// </summary>
        public void Close()
        {
            lock (this.lockObject)
            {
                if (this.key == null)
                {
                    throw new ObjectDisposedException("key");
                }

                Log.TraceEntryExit("Win32RegistryKey.Close() for '{0}'", this.key.Name);

                this.nativeKeyHandle = null;
                this.key.Close();
                this.key = null;
                this.closeEvent.Set();
            }
        }

        /// <summary>
        /// Registration happens under the lock, but the wait does not, so Close and AbortWait can
        /// acquire the lock while this thread blocks.
        /// </summary>
        public bool WaitForKeyValuesChange(bool watchSubtree, RegistryNotifyFilters filter)
        {
            string registryKey;
            AutoResetEvent ev = new AutoResetEvent(false);
            int waitResult;

            // Win32 status meaning the key has been marked for deletion; it is mapped to
            // RegKeyDeletedException so callers can tell it apart from other failures.
            const uint ERROR_KEY_DELETED = 1018;

            /* Register for an asynchronous change notification on the key. */
            lock (this.lockObject)
            {
                if (this.key == null)
                {
                    throw new ObjectDisposedException("key");
                }
                registryKey = this.key.Name;
                Log.TraceEntryExit("WaitForKeyValuesChange for registry key '{0}'", registryKey);
                // With asynchronous true the call returns at once and signals ev on the next
                // matching change. A registration reports one change only, so each call registers
                // again.
                uint wResult = this.nativeKeyHandle.RegNotifyChangeKeyValue(watchSubtree, filter, ev, /* asynchronous */ true);
                if (wResult != 0)
                {
                    if (wResult == ERROR_KEY_DELETED)
                    {
                        throw new RegKeyDeletedException("Failed to monitor for Registry Change. Encountered system error code ERROR_KEY_DELETED");
                    }
                    else
                    {
                        throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Failed to monitor for Registry Change, error {0}", wResult));
                    }
                }
            }

            /* Wait for either the value to change or an abort event to occur. */
            List<WaitHandle> handles = new List<WaitHandle>(2);
            // Order matters: WaitAny returns the lowest signalled index, so if both fire, index 0
            // (close or abort) wins and the result is false; index 1 means a change.
            handles.Add(this.closeEvent);
            handles.Add(ev);

            /* Wait in ten second intervals until one of the events is signalled. */
            do
            {
                // A timeout only repeats the wait, so with no change and no abort the call never
                // returns.
                waitResult = WaitHandle.WaitAny(handles.ToArray(), 10000, false);
            } while (waitResult == WaitHandle.WaitTimeout);

            /* If the value was changed, return true.  Otherwise (the wait
             * was aborted) return false.
             */
            bool ret = (waitResult == 1);
            // ret is true only when ev, at index 1, ended the wait.
            Log.TraceEntryExit("WaitForKeyValuesChange exit for registry key '{0}', result {1}", registryKey, ret);
            return ret;
        }

        public string[] GetSubkeyNames()
        {
            lock (this.lockObject)
            {
                if (this.key == null)
                {
                    throw new ObjectDisposedException("key");
                }
                return this.key.GetSubKeyNames();
            }
        }

        public string[] GetValueNames()
        {
            lock (this.lockObject)
            {
                if (this.key == null)
                {
                    throw new ObjectDisposedException("key");
                }
                return this.key.GetValueNames();
            }
        }

        public string Name
        {
            get
            {
                lock (this.lockObject)
                {
                    if (this.key == null)
                    {
                        throw new ObjectDisposedException("key");
                    }

                    return this.key.Name;
                }
            }
        }

        /// <summary>
        /// Two wrappers are equal when their managed keys are equal. Two closed wrappers both hold
        /// null, and object.Equals(null, null) is true, so closed wrappers compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }

            Win32RegistryKey objKey = obj as Win32RegistryKey;
            
            if (objKey == null)
            {
                return false;
            }

            return object.Equals(this.key, objKey.key);
        }

        /// <summary>
        /// Unlike Equals, this throws after Close, so a closed wrapper cannot be hashed, for
        /// example as a dictionary key.
        /// </summary>
        public override int GetHashCode()
        {
            lock (this.lockObject)
            {
                if (this.key == null)
                {
                    throw new ObjectDisposedException("key");
                }

                return this.key.GetHashCode();
            }
        }
       
        /// <summary>
        /// After Close this falls back to the type name instead of the key path.
        /// </summary>
        public override string ToString()
        {
            lock (this.lockObject)
            {
                if (this.key != null)
                {
                    return this.key.ToString();
                }
                else
                {
                    return base.ToString();
                }
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Close runs inside this lock; Monitor is re-entrant, so the nested lock does not
        /// deadlock. Nulling the event afterwards makes a later AbortWait throw, and a second
        /// Dispose does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (this.lockObject)
                {
                    if (this.key != null)
                    {
                        this.Close();
                    }

                    if (this.closeEvent != null)
                    {
                        this.closeEvent.Close();
                        this.closeEvent = null;
                    }
                }
            }
        }

        /// <summary>
        /// Numbered from 0 in declaration order and only consumed by the internal constructor's
        /// switch.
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

        /// <summary>
        /// The unchecked cast lets these constants above int.MaxValue compile, and new IntPtr(int)
        /// sign-extends them in 64-bit processes.
        /// </summary>
        private static class NativeMethods
        {
            public static readonly IntPtr HKEY_CLASSES_ROOT = new IntPtr(unchecked((int)0x80000000));
            public static readonly IntPtr HKEY_CURRENT_USER = new IntPtr(unchecked((int)0x80000001));
            public static readonly IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((int)0x80000002));
            public static readonly IntPtr HKEY_USERS = new IntPtr(unchecked((int)0x80000003));
            public static readonly IntPtr HKEY_PERFORMANCE_DATA = new IntPtr(unchecked((int)0x80000004));
            public static readonly IntPtr HKEY_CURRENT_CONFIG = new IntPtr(unchecked((int)0x80000005));

            /// <summary>
            /// Returns a Win32 status code, where 0 means success; the event handle is signalled
            /// when the registered change happens.
            /// </summary>
            [DllImport("Advapi32.dll", SetLastError=true)]
            public static extern uint RegNotifyChangeKeyValue(SafeHandle regKeyHandle,
                                                              [MarshalAs(UnmanagedType.Bool)] bool watchSubtree,
                                                              RegistryNotifyFilters notifyFilter,
                                                              SafeWaitHandle eventHandle,
                                                              [MarshalAs(UnmanagedType.Bool)] bool asynchronous);

            [DllImport("Advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern uint RegOpenKeyEx(SafeRegistryHandle regKeyHandle,
                                                  [MarshalAs(UnmanagedType.LPWStr)] string subkey,
                                                  uint options,
                                                  RegistryAccessRights accessRights,
                                                  out SafeRegistryHandle subKeyHandle);

            /// <summary>
            /// Read combines 0x0001, 0x0008, 0x0010 and 0x20000 into 0x20019: query, enumerate,
            /// notify and read control, which is enough to register change notifications.
            /// </summary>
            [Flags]
            public enum RegistryAccessRights : int
            {
                Delete = 0x10000,
                ReadControl = 0x20000,
                WriteAccessControl = 0x40000,
                WriteOwner = 0x80000,
                Synchronize = 0x100000,

                QueryValue = 0x0001,
                SetValue = 0x0002,
                CreateSubKey = 0x0004,
                EnumerateSubKey = 0x0008,
                Notify = 0x0010,
                CreateLink = 0x0020,
                Wow6464 = 0x0100,
                Wow6432 = 0x0200,
                Wow64Res = 0x0300,

                Read = QueryValue | EnumerateSubKey | Notify | ReadControl,
                Write = SetValue | CreateSubKey | ReadControl,
            }

            /// <summary>
            /// Zero and -1 count as invalid handles; the predefined root values are neither, so
            /// they are accepted.
            /// </summary>
            public class SafeRegistryHandle : SafeHandleZeroOrMinusOneIsInvalid
            {
                [DllImport("Advapi32.dll", SetLastError=true)]
                public static extern int RegCloseKey(IntPtr regKeyHandle);

                /// <summary>
                /// Owning constructor that the interop marshaller uses to fill the out parameter of
                /// RegOpenKeyEx.
                /// </summary>
                public SafeRegistryHandle() : base(true)
                {
                }

                public SafeRegistryHandle(IntPtr handle, bool ownsHandle) : base(ownsHandle)
                {
                    SetHandle(handle);
                }

                /// <summary>
                /// Called only for owned handles; a zero status from RegCloseKey counts as a
                /// successful release.
                /// </summary>
                protected override bool ReleaseHandle()
                {
                    return (RegCloseKey(this.handle) == 0);
                }

                /// <summary>
                /// Passes this handle and the event's SafeWaitHandle, so neither is released while
                /// the native call is using it.
                /// </summary>
                public uint RegNotifyChangeKeyValue(bool watchSubtree, RegistryNotifyFilters notifyFilter, WaitHandle eventHandle, bool asynchronous)
                {
                    return NativeMethods.RegNotifyChangeKeyValue(this, watchSubtree, notifyFilter, eventHandle.SafeWaitHandle, asynchronous);
                }
            }
        }
    }
}
