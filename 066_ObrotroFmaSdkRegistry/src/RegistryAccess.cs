using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Events;

using Microsoft.Win32;

namespace Obrotro.Fma.Sdk.Registry
{
    /// <summary>
    /// Provides read and write access to the registry.
    /// </summary>
    public class RegistryAccess : IRegistryAccess, IDisposable
    {
        /// <summary>
        /// Value names holding either substring, compared case-insensitively, are cached without
        /// writing the value itself to the trace log.
        /// </summary>
        private static string[] valuesExcludedFromLogging = new string[] { "PRIVATEKEY", "CONNECTIONSTRING" };
        /// <summary>
        /// Holds Automatic reads; the watcher threads empty it through ClearCache whenever the
        /// watched keys change.
        /// </summary>
        private readonly Dictionary<string, object> automaticValueCache;

        /// <summary>
        /// Holds Once reads; only Initialize clears it, so its entries stay for the life of the
        /// instance.
        /// </summary>
        private readonly Dictionary<string, object> readOnceValueCache;

        /// <summary>
        /// this object used to sync access to the caches and the state of the various variables 
        /// </summary>
        private readonly object lockObject;
        /// <summary>
        /// This is the top-level key that is used when looking up a value.
        /// </summary>
        private readonly IRegistryKey registryHiveRoot;

        /// <summary>
        /// The RegistryRoot for the non-policy path 
        /// </summary>
        private RegistryRoot nonPolicyRoot;

        /// <summary>
        /// The RegistryRoot for the policy path, or null if not used.
        /// </summary>
        private RegistryRoot policyRoot;
        
        /// <summary>
        /// flag indicating the destructor is running
        /// </summary>
        private bool disposing;

        /// <summary>
        /// flag indicating the component has been Initialized
        /// </summary>
        private bool initialized;

        /// <summary>
        /// Initializes a new instance of the RegistryAccess class. Don't call any functions other than Initialize, Destroy or Dispose 
        /// </summary>
        public RegistryAccess()
            : this(new Win32Registry(), RegistryHive.LocalMachine)
        {
        }

        /// <summary>
        /// Initializes a new instance of the RegistryAccess class. Don't call any functions other than Initialize, Destroy or Dispose 
        /// </summary>
        /// <param name="hive">The top-level registry key to root the custom's search from.</param>
        public RegistryAccess(RegistryHive hive)
            : this(new Win32Registry(), hive)
        {
        }

        /// <summary>
        /// Initializes a new instance of the RegistryAccess class.
        /// Don't call any functions other than Init, Destroy or Dispose 
        /// </summary>
        /// <param name="registry">the Registry implementation to use</param>
        /// <param name="hive">The top-level registry key to root the custom's search from.</param>
        internal RegistryAccess(IRegistry registry, RegistryHive hive)
        {
            this.lockObject = new object();
            this.automaticValueCache = new Dictionary<string, object>();
            this.readOnceValueCache = new Dictionary<string, object>();

            switch (hive)
            {
                case RegistryHive.ClassesRoot:
                    this.registryHiveRoot = registry.ClassesRoot;
                    break;

                case RegistryHive.CurrentConfig:
                    this.registryHiveRoot = registry.CurrentConfig;
                    break;

                case RegistryHive.CurrentUser:
                    this.registryHiveRoot = registry.CurrentUser;
                    break;

                // DynData has no hive on NT-based Windows, so it is refused at construction rather
                // than failing later.
                case RegistryHive.DynData:
                    throw new ArgumentOutOfRangeException("hive", hive, "DynData isn't supported on NT based OSes");

                case RegistryHive.LocalMachine:
                    this.registryHiveRoot = registry.LocalMachine;
                    break;

                case RegistryHive.PerformanceData:
                    this.registryHiveRoot = registry.PerformanceData;
                    break;

                case RegistryHive.Users:
                    this.registryHiveRoot = registry.Users;
                    break;

                // An unknown hive value leaves registryHiveRoot null.
                default:
                    break;
            }
        }

        /// <summary>
        /// Raised when cache is cleared.
        /// </summary>
        public event EventHandler<EventArgs> CacheCleared;

        /// <summary>
        /// clears the registry cache. 
        /// </summary>
        internal void ClearCache()
        {
            // Only the automatic cache is cleared; Once entries keep their first value on purpose.
            lock (this.lockObject)
            {
                this.automaticValueCache.Clear();
            }

            // The event is raised outside the lock, so handlers may call back into ReadValue
            // without deadlocking.
            this.CacheCleared.Fire(this, null);
        }

        /// <summary>
        /// This function opens the registry root keys for nonPolicyRoot and policyRoot if it is set, 
        /// and makes sure a watcher thread is running when needed.
        /// </summary>
        /// <param name="cache">Whether to take advantage of the class's data cache.</param>
        /// <returns>a bool value indicating whether a root key is available.</returns>
        private bool CheckRegRootExistance(RegistryAccessCacheSetting cache)
        {
            if (this.disposing)
            {
                return false;
            }

            if (!this.initialized)
            {
                return false;
            }

            // Only Automatic caching starts a watcher here; CheckForRoot also starts one whenever
            // the root key is still missing.
            bool needWatcher = cache == RegistryAccessCacheSetting.Automatic;

            // The policy root is optional; a reader succeeds if either root is open.
            bool gotPolicyRoot = this.policyRoot != null && this.policyRoot.CheckForRoot(needWatcher, "Policy Registry Watcher");

            bool gotNonPolicyRoot = this.nonPolicyRoot.CheckForRoot(needWatcher, "Non Policy Registry Watcher");

            return gotPolicyRoot || gotNonPolicyRoot;
        }

        /// <summary>
        /// This function makes sure the registry root key exists. 
        /// </summary>
        /// <exception cref="InvalidOperationException">the component isn't initialized</exception>
        /// <exception cref="ArgumentException">the nonpolicy sub key isn't found</exception>
        private void CheckRegRootExistance()
        {
            if (this.disposing || !this.initialized)
            {
                throw new InvalidOperationException("Wrong state for registry access");
            }

            // Writes and key listings go only to the non-policy root; policy keys are never
            // written through this class.
            if (!this.nonPolicyRoot.CheckForRoot(false, "Non Policy Registry Watcher"))
            {
                throw new ArgumentException("registry key not found");
            }
        }

        /// <summary>
        /// Initialize the component by loading the necessary values from the registry 
        /// </summary>
        /// <param name="registryRootPath">the path under the RegistryHive in which to search for values to reads.</param>
        /// <param name="policyRegistryRootPath">the path to use as the policy root, or null if not using a policy root.</param>
        /// <param name="writable">If true, this interface allows modifying registry entries. If false, modification is forbidden.</param>
        public void Initialize(string registryRootPath, string policyRegistryRootPath, bool writable)
        {
            Log.TraceEntryExit("RegistryAccess.Initialize enter root='{0}', policy root={1}",
                    registryRootPath,
                    policyRegistryRootPath);

            // An empty path is rejected too, even though the exception type names only null.
            if (string.IsNullOrEmpty(registryRootPath))
            {
                throw new ArgumentNullException("registryRootPath");
            }

            if (this.disposing)
            {
                throw new ObjectDisposedException("already disposed");
            }

            if (this.initialized)
            {
                throw new InvalidOperationException("already initialized");
            }

            // Only the non-policy root is ever opened for writing; the policy root is read-only.
            this.nonPolicyRoot = new RegistryRoot(registryRootPath, this, writable);

            // A null policy path turns off policy lookup; ReadValue then reads only the non-policy
            // root.
            this.policyRoot = policyRegistryRootPath != null ? new RegistryRoot(policyRegistryRootPath, this, false) : null;

            // Re-initialisation is refused above, so clearing here only makes the starting state
            // certain.
            this.automaticValueCache.Clear();
            this.readOnceValueCache.Clear();
            this.initialized = true;

            Log.TraceEntryExit("RegistryAccess.Initialize exit");
        }

        /// <summary>
        /// Function reads the value of the item whose path is passed to it. 
        /// </summary>
        /// <param name="valuePath">The path to the value in the registry.</param>
        /// <param name="cache">Whether to take advantage of the class's data cache.</param>
        /// <returns>the value at the requested location, or null if the value isn't found.</returns>
        public object ReadValue(string valuePath, RegistryAccessCacheSetting cache)
        {
            // Before Initialize or after Dispose this returns null and does not throw.
            if (!this.CheckRegRootExistance(cache))
            {
                return null;
            }

            object value = null;

            Dictionary<string, object> relevantCache = null;

            // AlwaysRead skips both caches and never stores its result.
            if (cache != RegistryAccessCacheSetting.AlwaysRead)
            {
                switch (cache)
                {
                    case RegistryAccessCacheSetting.Once:
                        relevantCache = this.readOnceValueCache;
                        break;

                    default:
                        relevantCache = this.automaticValueCache;
                        break;
                }

                lock (this.lockObject)
                {
                    // A cached entry is returned even when the policy or non-policy value has
                    // since changed, until ClearCache runs.
                    if (relevantCache.TryGetValue(valuePath, out value))
                    {
                        return value;
                    }

                    Log.TraceMsg("RegistryAccess.ReadValue: {0} is not in the registry access cache", valuePath);
                }
            }

            // The last backslash-separated part is the value name and the rest is the subkey, e.g.
            // "A\B\Port" gives key "A\B" and value "Port".
            string[] splitValuePath = valuePath.Split('\\');
            string valuePart = splitValuePath[splitValuePath.Length - 1];
            string keyPart = string.Empty;

            if (splitValuePath.Length > 1)
            {
                keyPart = string.Join(@"\", splitValuePath, 0, splitValuePath.Length - 1);
            }

            // Policy is read first and wins when it has a value; a missing value falls through to
            // the non-policy root.
            if (this.policyRoot != null && this.policyRoot.RootKey != null)
            {
                try
                {
                    if (!string.IsNullOrEmpty(keyPart))
                    {
                        using (IRegistryKey sk = this.policyRoot.RootKey.OpenSubkey(keyPart, false))
                        {
                            if (sk != null)
                            {
                                value = sk.GetValue(valuePart);
                            }
                        }
                    }
                    else
                    {
                        value = this.policyRoot.RootKey.GetValue(valuePart);
                    }

                    if (value != null)
                    {
                        return value;
                    }
                }
                catch (ArgumentException ex)
                {
                    Log.TraceMsg("RegistryAccess.ReadValue: Failed to get registry item {0} from policy key: \n{1}", valuePath, ex);
                }
                catch (System.Security.SecurityException ex)
                {
                    Log.TraceMsg("RegistryAccess.ReadValue: Failed to get registry item {0} from policy key: \n{1}", valuePath, ex);
                }
            }

            // Non-policy read errors are not caught and reach the caller.
            if (this.nonPolicyRoot.RootKey != null)
            {
                if (!string.IsNullOrEmpty(keyPart))
                {
                    using (IRegistryKey sk = this.nonPolicyRoot.RootKey.OpenSubkey(keyPart, false))
                    {
                        if (sk != null)
                        {
                            value = sk.GetValue(valuePart);
                        }
                    }
                }
                else
                {
                    value = this.nonPolicyRoot.RootKey.GetValue(valuePart);
                }
            }

            // A null result is not cached here; the overload with a default caches the default
            // instead.
            if (value != null && relevantCache != null)
            {
                lock (this.lockObject)
                {
                    // The name is upper-cased so the sensitive-name check ignores case, e.g.
                    // "PrivateKeyFile" matches "PRIVATEKEY".
                    if (Array.Exists<string>(valuesExcludedFromLogging, element => { return valuePart.ToUpper(CultureInfo.InvariantCulture).Contains(element); }))
                    {
                        Log.TraceMsg("RegistryAccess.ReadValue: adding '{0}' to the registry access cache", valuePath);
                    }
                    else
                    {
                        Log.TraceMsg("RegistryAccess.ReadValue: adding '{0}' value '{1}' to the registry access cache", valuePath, value);
                    }

                    relevantCache[valuePath] = value;
                }
            }
    

            return value;
        }

        /// <summary>
        /// Function reads the value of the item whose path is passed to it. If it is not found the default value handed in is returned.
        /// </summary>
        /// <param name="valuePath">The path to the value in the registry.</param>
        /// <param name="cache">Whether to take advantage of the class's data cache.</param>
        /// <param name="defaultValue">The object to be returned if this function is unable to fetch the value at valueFullPathName.</param>
        /// <returns>the value of the item</returns>
        public object ReadValue(string valuePath, RegistryAccessCacheSetting cache, object defaultValue)
        {
            // Repeated so an uninitialised instance returns the default at once.
            if (!this.CheckRegRootExistance(cache))
            {
                return defaultValue;
            }

            object readValue = this.ReadValue(valuePath, cache);

            // The default is cached, so later cached reads return it until the cache is cleared,
            // even if the value is written in the meantime.
            if (readValue == null)
            {
                readValue = defaultValue;

                /* cache it if we're allowed to */
                if (cache != RegistryAccessCacheSetting.AlwaysRead)
                {
                    Dictionary<string, object> relevantCache;

                    switch (cache)
                    {
                        case RegistryAccessCacheSetting.Once:
                            relevantCache = this.readOnceValueCache;
                            break;

                        default:
                            relevantCache = this.automaticValueCache;
                            break;
                    }

                    lock (this.lockObject)
                    {
                        Log.TraceMsg("RegistryAccess.ReadValue: adding {0} default value '{1}' to the registry access cache", valuePath, readValue);
                        relevantCache[valuePath] = readValue;
                    }
                }
            }

            return readValue;
        }

        /// <summary>
        /// Function writes the value handed to it at the location handed to it.
        /// </summary>
        /// <param name="valuePath">The path to the subkey in the registry.</param>
        /// <param name="value">The value to write to the specified valueFullPathName.</param>
        /// <param name="kind">The type of registry value to store.</param>
        public void WriteValue(string valuePath, object value, RegistryValueKind kind)
        {
            // Throws if the instance is not initialised or the non-policy root key cannot be
            // opened.
            this.CheckRegRootExistance();

            string[] splitValuePath = valuePath.Split('\\');
            string valuePart = splitValuePath[splitValuePath.Length - 1];
            string keyPart = string.Empty;

            if (splitValuePath.Length > 1)
            {
                keyPart = string.Join(@"\", splitValuePath, 0, splitValuePath.Length - 1);
            }

            if (!string.IsNullOrEmpty(keyPart))
            {
                using (IRegistryKey sk = this.nonPolicyRoot.RootKey.OpenSubkey(keyPart, true))
                {
                    // Intermediate subkeys are not created; only a value directly under the root
                    // key may be written without the key already existing.
                    if (sk == null)
                    {
                        throw new ArgumentException("registry key not found");
                    }

                    sk.SetValue(valuePart, value, kind);
                    // Cleared after every write so cached reads cannot return the old value.
                    this.ClearCache();
                }
            }
            else
            {
                this.nonPolicyRoot.SetValue(valuePart, value, kind);
            }
        }

        /// <summary>
        /// Gets the names of the subkeys under the root key.
        /// </summary>
        /// <returns>The list of subkey names.</returns>
        public string[] GetKeys()
        {
            this.CheckRegRootExistance();
            return this.nonPolicyRoot.RootKey.GetSubkeyNames();
        }

        /// <summary>
        /// Creates the specified key.
        /// </summary>
        /// <param name="name">Name of the key.</param>
        public void CreateKey(string name)
        {
            this.CheckRegRootExistance();
            this.nonPolicyRoot.RootKey.CreateSubkey(name);
        }

        /// <summary>
        /// Terminates the thread if running, and frees all resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// Terminates the thread if running, and frees all resources.
        /// </summary>
        /// <param name="isDisposing">true to dispose, false otherwise</param>
        protected virtual void Dispose(bool isDisposing)
        {
            // Set before the roots are released so concurrent reads return null instead of using
            // closed keys.
            this.disposing = true;

            if (isDisposing)
            {
                if (this.policyRoot != null)
                {
                    this.policyRoot.Dispose();
                    this.policyRoot = null;
                }

                if (this.nonPolicyRoot != null)
                {
                    this.nonPolicyRoot.Dispose();
                    this.nonPolicyRoot = null;
                }
            }
        }

        /// <summary>
        /// This class is used to hold details on a portion of the registry we're monitoring, and encapsulates the watchers and such needed
        /// to monitor it.
        /// </summary>
        private sealed class RegistryRoot : IDisposable
        {
            /// <summary>
            /// The path to the root of the registry we compute
            /// </summary>
            private readonly string rootPath;

            /// <summary>
            /// True if it is okay to create missing containers.
            /// </summary>
            private readonly bool writable;

            /// <summary>
            /// This is a concatenation of the registry hive and rootPath
            /// </summary>
            private readonly string fullRootpath;

            /// <summary>
            /// The opened root key, or null if nothing's been opened yet.
            /// </summary>
            private IRegistryKey rootKey;

            /// <summary>
            /// The thread watching for stuff changing in the registry on this particular key.
            /// </summary>
            private Thread watcher;

            /// <summary>
            /// our owning object
            /// </summary>
            private readonly RegistryAccess parent;

            /// <summary>
            /// set when we've been disposed, so we know to leave.
            /// </summary>
            private bool disposing;

            /// <summary>
            /// Object locked when accessing this instance.
            /// </summary>
            private readonly object lockObject;

            /// <summary>
            /// Initializes a new instance of the RegistryRoot class
            /// </summary>
            /// <param name="rootPath">The path to the root key for this abstraction object.</param>
            /// <param name="parent">Our owning object.</param>
            /// <param name="writable">If true, this interface allows modifying registry entries. If false, modification is forbidden.</param>
            public RegistryRoot(string rootPath, RegistryAccess parent, bool writable)
            {
                // Leading and trailing backslashes and spaces are stripped, e.g. "\Software\X\ "
                // becomes "Software\X".
                this.rootPath = rootPath.Trim(@"\ ".ToCharArray());
                this.writable = writable;
                Log.TraceEntryExit("RegistryRoot constructor - root path is '{0}'", this.rootPath);

               
                
                this.parent = parent;
                // Upper-cased once so key name comparisons ignore case.
                this.fullRootpath = (parent.registryHiveRoot.Name + @"\" + this.rootPath).ToUpperInvariant();
                this.lockObject = new object();
            }

            /// <summary>
            /// Gets the opened root key instance.
            /// </summary>
            public IRegistryKey RootKey
            {
                get
                {
                    lock (this.lockObject)
                    {
                        // A key opened only at an ancestor counts as not found, so readers never
                        // read values from a parent key.
                        if (this.rootKey == null || this.rootKey.Name.ToUpperInvariant() != this.fullRootpath)
                        {
                            return null;
                        }

                        return this.rootKey;
                    }
                }
            }

            /// <summary>
            /// Set <paramref name="name"/> to <paramref name="value"/> in the
            /// rootKey, if it exists, and create it if it doesn't already exist.
            /// </summary>
            /// <param name="name"> The path to the value in the registry.</param>
            /// <param name="value">The value to write to the specified <paramref name="name"/>.</param>
            /// <param name="kind">The type of registry value to store.</param>
            internal void SetValue(string name, object value, RegistryValueKind kind)
            {
                using (IRegistryKey rootKey = this.parent.registryHiveRoot.OpenSubkey(this.rootPath, true))
                {
                    if (rootKey == null)
                    {
                        throw new ArgumentException("root registry key not found");
                    }

                    rootKey.SetValue(name, value, kind);
                    
                    /* since this write may have changed the root key location, give cache a toss */
                    this.parent.ClearCache();
                }
            }

            /// <summary>
            /// Worker method to open a registry key as near to the one we want as we can get.
            /// </summary>
            /// <returns>An opened registry key</returns>
            private IRegistryKey OpenNearestKey()
            {
                Log.TraceEntryExit("OpenNearestKey: entry to open {0}", this.rootPath);
                string currentPath = this.rootPath;
                IRegistryKey key = null;
                // Walks up one component per failed open; the hive itself ends the loop, so a
                // non-null key is always returned.
                while (key == null)
                {
                    // The writable flag matches the root's, so a read-only root never asks for
                    // write access on ancestors either.
                    key = this.parent.registryHiveRoot.OpenSubkey(currentPath, this.writable);

                    if (key == null)
                    {
                        Log.TraceMsg("OpenNearestKey: open '{0}' failed, step back to parent...", currentPath);
                        int lastPathComponent = currentPath.LastIndexOf('\\');
                        if (lastPathComponent < 0)
                        {
                            /* we're at the top now, just use the top-level hive as is */
                            key = this.parent.registryHiveRoot;
                        }
                        else
                        {
                            currentPath = currentPath.Substring(0, lastPathComponent);
                        }
                    }
                }

                Log.TraceEntryExit("OpenNearestKey: exit, wanted {0}, opened {1}", this.rootPath, key.Name);
                return key;
            }

            /// <summary>
            /// This thread sits around on a RegNotify request waiting to see something has happened, and when it does,
            /// wipes out the cache to make sure we read the next value correctly from the registry.
            ///
            /// One thread for policy, one for non-policy
            /// </summary>
            private void WatchForRegistryChangeThreadBody()
            {
                bool foundRootKey = false;
                try
                {
                    /* keep going until disposed or the root key is found */
                    do
                    {
                        try
                        {
                            RegistryNotifyFilters notificationFilter = RegistryNotifyFilters.NameChange;

                            // On an ancestor key only name changes are watched, to see the target
                            // subkey appear; value changes there are irrelevant.
                            if (this.rootKey.Name.ToUpperInvariant() == this.fullRootpath)
                            {
                                /* if we've got the key we want, we can also monitor the key values for changes */
                                notificationFilter |= RegistryNotifyFilters.ValueChange;
                            }

                            Log.TraceMsg("Registry watcher thread sleeping watching {0}", this.rootKey.Name);

                            /* wait until a registry notification says something changed on the key we're watching */
                            if (this.rootKey.WaitForKeyValuesChange(true, notificationFilter))
                            {
                                Log.TraceMsg("Registry watcher thread woke up");

                                lock (this.lockObject)
                                {
                                    if (this.rootKey.Name.ToUpperInvariant() == this.fullRootpath)
                                    {
                                        Log.TraceMsg("Registry watcher thread clearing cache");
                                        this.parent.ClearCache();
                                    }
                                    else
                                    {
                                        IRegistryKey newKey = this.OpenNearestKey();

                                        // A longer name means a deeper path, so the watcher only
                                        // ever moves closer to the target and never back up.
                                        if (newKey.Name.Length > this.rootKey.Name.Length)
                                        {
                                            /* we found a better but not perfect candidate */
                                            if (this.rootKey != this.parent.registryHiveRoot)
                                            {
                                                this.rootKey.Close();
                                            }

                                            this.rootKey = newKey;
                                            if (this.rootKey.Name.ToUpperInvariant() == this.fullRootpath)
                                            {
                                                /* if we found our key, we're done and the cache's accuracy is further guaranteed
                                                 * by the notification mechanism */
                                                foundRootKey = true;
                                            }
                                        }
                                        else if (newKey != this.parent.registryHiveRoot)
                                        {
                                            newKey.Close();
                                        }
                                    }
                                }
                            }
                        }
                        catch (RegKeyDeletedException)
                        {
                            // A deleted root key ends the watcher; CheckForRoot can start a new
                            // one after a later reopen.
                            this.parent.ClearCache();
                            foundRootKey = true;
                        }
                        
                        catch (ObjectDisposedException)
                        {
                            /* the watched key was closed while disposing */
                            this.parent.ClearCache();
                            foundRootKey = true;
                        }
                        catch (Exception ex)
                        {
                            Log.TraceErr("Registry watcher thread for key {0} failed with exception :\n{1}", this.rootKey.Name, ex);
                        }
                    }
                    while (!this.disposing && !foundRootKey);
                }
                finally
                {
                    lock (this.lockObject)
                    {
                        // Wakes Dispose, which waits on this lock after closing the key so the
                        // thread has stopped using it.
                        Monitor.Pulse(this.lockObject);
                        if (foundRootKey || this.disposing)
                        {
                            // The field is cleared on every exit, so Dispose waits for this pulse
                            // only while the watcher is still running.
                            this.watcher = null;
                        }
                    }
                }

                Log.TraceEntryExit("Registry watcher thread exits");
            }

            /// <summary>
            /// This function sees if the key is open, and opens it if it's not. It makes sure we've got a watcher thread.
            /// </summary>
            /// <param name="needWatcher">Whether to start the watcher thread if it's not already going.</param>
            /// <param name="watcherName">The name to set on the watcher thread if we create it.</param>
            /// <returns>a bool value indicating if the root key is open.</returns>
            public bool CheckForRoot(bool needWatcher, string watcherName)
            {
                lock (this.lockObject)
                {
                    if (this.rootKey == null && !string.IsNullOrEmpty(this.rootPath))
                    {
                        this.rootKey = this.OpenNearestKey();
                        // A partial (ancestor) open always needs a watcher, even for uncached
                        // reads, so the real key is picked up once it appears.
                        if (this.rootKey.Name.ToUpperInvariant() != this.fullRootpath)
                        {
                            needWatcher = true;
                        }
                    }

                    if (this.watcher == null && this.rootKey != null && needWatcher)
                    {
                        this.watcher = new Thread(this.WatchForRegistryChangeThreadBody);
                        this.watcher.Name = watcherName;
                        // Background so a watcher blocked on a registry notification does not keep
                        // the process alive.
                        this.watcher.IsBackground = true;
                        this.watcher.Start();
                    }
                }

                // Tested through RootKey, so an ancestor-only open returns false even though a key
                // is held.
                return this.RootKey != null;
            }

            /// <summary>
            /// Terminates the thread if running, and frees all resources.
            /// </summary>
            public void Dispose()
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }
            
            /// <summary>
            /// Terminates the thread if running, and frees all resources.
            /// </summary>
            /// <param name="isDisposing">true to dispose, false otherwise</param>
            private void Dispose(bool isDisposing)
            {
                this.disposing = true;

                if (isDisposing)
                {
                    lock (this.lockObject)
                    {
                        if (this.rootKey != null)
                        {
                            // Closing the key makes the blocked watcher's wait fail, which ends
                            // its loop.
                            this.rootKey.Close();
                            if (this.watcher != null)
                            {
                                // Monitor.Wait releases the lock until the watcher's finally block
                                // pulses it.
                                Monitor.Wait(this.lockObject);
                                this.watcher = null;
                            }

                            this.rootKey = null;
                        }
                    }
                }
            }
        }
    }
}
