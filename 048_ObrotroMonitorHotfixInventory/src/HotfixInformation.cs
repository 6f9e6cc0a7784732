/*
 * Watches the registry for changes to installed hotfixes and reports each settled change as a pair
 * of hashes plus the current hotfix list, which it reads from a wrapped IHotfixInformationSource.
 * The constructor starts watchers on the RalveVan parent key in the 32-bit view, and also in the
 * 64-bit view on a 64-bit OS. When the parent key changes, the Hotfixes subkey's readability
 * raises HotfixesKeyAvailable or HotfixesKeyUnavailable, and the constructor's own handlers then
 * start or stop the Hotfixes key watchers, but only while BeginHotfixChangeWatcher has enabled
 * watching. Changes seen by a Hotfixes watcher go to one shared handler, which schedules a delayed
 * thread-pool broadcast; each new change replaces the pending one, so a burst of changes yields
 * one HotfixesChanged call. Dispose releases the watchers and the wait handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Threading;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Diagnostics.Exceptions;
using Obrotro.Monitor.Registry;
using Microsoft.Win32;

using HotfixInformationSourceType = System.Collections.Generic.IEnumerable<Obrotro.Monitor.HotfixInventory.IHotfixRecord>;

namespace Obrotro.Monitor.HotfixInventory
{
    public class HotfixInformation : IHotfixInformationSource, IDisposable, ILog
    {
        /// <summary>
        /// Subkey holding the hotfix entries, watched in both views; a change is only acted on
        /// while this key is readable in at least one view.
        /// </summary>
        private const string HOTFIX_REGISTRY_PATH = @"SOFTWARE\Obrotro\RalveVan\Hotfixes";
        /// <summary>
        /// Parent of the Hotfixes key; the Hotfixes watchers only start while that subkey is
        /// readable, so this parent is watched to learn when the subkey appears or disappears.
        /// </summary>
        private const string RALVEVAN_REGISTRY_PATH = @"SOFTWARE\Obrotro\RalveVan";

        /// <summary>
        /// Default batching delay; with 5 seconds, changes at t=0s and t=3s produce a single
        /// broadcast at about t=8s.
        /// </summary>
        private const int DEFAULT_BROADCASTER_DELAY_IN_SECONDS = 5;

        private bool _disposed;

        private IHotfixInformationSource _informationSource;
        /// <summary>
        /// Hash of the hotfix list sent in the last broadcast; it starts null, so the first
        /// HotfixesChanged call reports null as the previous hash.
        /// </summary>
        private string _currentHash;
        /// <summary>
        /// Guards the Hotfixes watchers and their _watchingHotfix flags in
        /// BeginHotfixChangeWatcher, EndHotfixChangeWatcher and Dispose.
        /// </summary>
        private object _watcherMutex = new object();
        /// <summary>
        /// Serializes the cancel-and-reschedule of _broadcastPending when change notifications from
        /// both views overlap.
        /// </summary>
        private object _broadcasterMutex = new object();

        private TimeSpan _broadcasterDelay = TimeSpan.FromSeconds(DEFAULT_BROADCASTER_DELAY_IN_SECONDS);

        /// <summary>
        /// Invoked on a thread-pool thread with the previous hash, the new hash and the list the
        /// new hash was computed from; it is raised even when both hashes are equal.
        /// </summary>
        public Action<string, string, HotfixInformationSourceType> HotfixesChanged;

        /// <summary>
        /// A plain public delegate field: callers must subscribe with += because assigning with =
        /// would discard the handler the constructor adds.
        /// </summary>
        public Action<RegistryView> HotfixesKeyAvailable;

        /// <summary>
        /// Same rule as HotfixesKeyAvailable: the constructor adds the handler that stops the
        /// Hotfixes watchers, and assigning with = would remove it.
        /// </summary>
        public Action<RegistryView> HotfixesKeyUnavailable;

        /// <summary>
        /// One handler shared by the 32-bit and 64-bit Hotfixes watchers and by
        /// RaiseHotfixKeyChangedEvent, so every source of change goes through the same batching.
        /// </summary>
        private EventHandler _hotfixesKeyChanged;

        /// <summary>
        /// Created in the constructor, but only started once watching is enabled and the key is
        /// readable in that view; on a 32-bit OS the 64-bit fields stay null.
        /// </summary>
        private RegistryWatcher _hotfixesKeyRegistryWatcher32;
        private RegistryWatcher _hotfixesKeyRegistryWatcher64;

        private RegistryWatcher _ralveVanKeyRegistryWatcher32;
        private RegistryWatcher _ralveVanKeyRegistryWatcher64;

        /// <summary>
        /// True while the matching Hotfixes watcher is started; checked so BeginWatching and
        /// EndWatching are never called twice in a row on the same watcher.
        /// </summary>
        private bool _watchingHotfix32;
        private bool _watchingHotfix64;

        /// <summary>
        /// Nothing shown sets this event, so a registered wait ends either by timing out, which
        /// runs the broadcast, or by being unregistered.
        /// </summary>
        private ManualResetEvent _broadcasterCancellationEvent = new ManualResetEvent(false);

        /// <summary>
        /// The currently scheduled delayed broadcast, or null when none is pending.
        /// </summary>
        private RegisteredWaitHandle _broadcastPending;

        /// <summary>
        /// Backs IsWatchingEnabled; the Available and Unavailable handlers only change watcher
        /// state while it is true.
        /// </summary>
        private bool _isWatchingEnabled;

        
        
        /// <summary>
        /// Creates a new instance of HotfixInformation which gets hotfix information
        /// from the information source provided and notifies of changes to the information
        /// that's exposed.  
        /// </summary>
        /// <param name="informationSourceType">An object which implements IHotfixInformationSource</param>
        /// <param name="logger">The logger to use for tracing, or null for no tracing</param>
        public HotfixInformation(Type informationSourceType, ILog logger) : this(Activator.CreateInstance(informationSourceType, new object[] { logger }) as IHotfixInformationSource, logger)
        {
        }

        /// <summary>
        /// Creates a new instance of HotfixInformation which gets hotfix information
        /// from the information source provided, and notifies of changes to the information
        /// that's exposed.  
        /// </summary>
        /// <param name="informationSourceType">A type which implements <see cref="IHotfixInformationSource"/> (cannot be a delegate type...)</param>
        public HotfixInformation(Type informationSourceType) : this(Activator.CreateInstance(informationSourceType) as IHotfixInformationSource, null)
        {
        }

        /// <summary>
        /// Uses the default five-second batching delay.
        /// </summary>
        public HotfixInformation(IHotfixInformationSource informationSource, ILog logger) : this(informationSource, logger, TimeSpan.FromSeconds(DEFAULT_BROADCASTER_DELAY_IN_SECONDS))
        {

        }

        /// <summary>
        /// If a Type-based overload gets an instance that is not an IHotfixInformationSource, the
        /// cast gives null and this constructor throws ArgumentNullException.
        /// </summary>
        public HotfixInformation(IHotfixInformationSource informationSource, ILog logger, TimeSpan batchingDelay)
        {
            // Assigned before any tracing so that the constructor's own messages reach the logger.
            Logger = logger;
            _broadcasterDelay = batchingDelay;

            TraceEntryExit("Building a new HotfixInformation provider");

            if (informationSource == null)
            {
                TraceErr("informationSource is null");
                throw new ArgumentNullException(nameof(informationSource));
            }

            _informationSource = informationSource;

            // Ignores sender and args, because RaiseHotfixKeyChangedEvent passes nulls for both.
            _hotfixesKeyChanged = new EventHandler((sender, args) =>
            {
                TraceEntryExit("HotfixsKeyChanged triggered");

                // Both views are checked whichever watcher raised the change, so a change in one
                // view still counts if only the other view's key is readable.
                bool current32 = RegistryUtilities.IsKeyAccessibleForReading(RegistryView.Registry32, HOTFIX_REGISTRY_PATH);
                bool current64 = RegistryUtilities.IsKeyAccessibleForReading(RegistryView.Registry64, HOTFIX_REGISTRY_PATH);

                // only fire the event if one of the two hotfix keys exist.  It's possible for a changed to be raised because of an ACL
                // change or the contents of an irrelevant product key changed... those shouldn't trigger hotfix key changes.

                if (current32 | current64)
                {
                    TraceMsg("A hotfix key exists (32: {0}, 64: {1}", current32, current64);

                    // Regardless of what happens, we will ALWAYS want to broadcast.  So we'll set a timer to wait for some designated number of seconds
                    // and then broadcast if no further broadcast cancellation ever occurs.

                    lock (_broadcasterMutex)
                    {
                        // A pending broadcast means an earlier change arrived within the delay;
                        // dropping it and scheduling a new one restarts the countdown.
                        if (_broadcastPending != null)
                        {
                            // kill off the broadcast pending. Unregister is given no handle to signal:
                            // it signals the one it is given, possibly only once the new wait below is
                            // registered, and this event would then cancel that wait too.
                            _broadcastPending.Unregister(null);
                            _broadcastPending = null;
                            TraceMsg("Previously queued broadcast of change cancelled");
                        }

                        // we're going to create the broadcast event.
                        TraceMsg("Creating pending broadcast with a delay of {0}", _broadcasterDelay.ToString());

                        // Runs once, after _broadcasterDelay, on a thread-pool thread; no state
                        // object is passed.
                        _broadcastPending = ThreadPool.RegisterWaitForSingleObject(_broadcasterCancellationEvent, (state, timedOut) =>
                        {
                            // timedOut is true when the full delay passed without the wait handle
                            // being signalled.
                            if (timedOut)
                            {
                                // The hotfixes are re-read from the source rather than taken from
                                // the change notification; ToList ensures the same snapshot is
                                // both hashed and handed to subscribers.
                                List<IHotfixRecord> currentHotfixes = GetHotfixes().ToList();
                                string currentHash = ComputeHash(currentHotfixes);

                                TraceMsg("Broadcast timer completed, so broadcast will be sent with current hash: {0} and new hash: {1}", _currentHash ?? "(null)", currentHash ?? "(null)");

                                // The previous hash is passed first, so subscribers can compare
                                // the two values and ignore a change that left the list the same.
                                HotfixesChanged?.Invoke(_currentHash, currentHash, currentHotfixes);
                                // Updated only after subscribers return; an exception thrown by a
                                // subscriber leaves the old hash in place.
                                _currentHash = currentHash;
                            }
                            else
                            {
                                TraceMsg("Pending broadcast cancelled");
                            }
                        }, null, _broadcasterDelay, true);
                    }
                }
            });

            // if neither is accessible, we're rather hamstrung, because we have no chance to write data.
            if (!RegistryUtilities.IsKeyAccessibleForReading(RegistryView.Registry32, RALVEVAN_REGISTRY_PATH) && Environment.Is64BitOperatingSystem && !RegistryUtilities.IsKeyAccessibleForReading(RegistryView.Registry64, RALVEVAN_REGISTRY_PATH))
            {
                TraceErr("Neither the 32 nor 64 bit RalveVan keys exist - install is borked.");
                throw new BadConfigurationException("RalveVan key is not present in 32 or 64 bit views.  Either RalveVan isn't installed or the install is corrupt");
            }

            TraceMsg("Creating 32 bit registry watchers for {0} and {1}", RALVEVAN_REGISTRY_PATH, HOTFIX_REGISTRY_PATH);
            _ralveVanKeyRegistryWatcher32 = new RegistryWatcher(logger, RegistryView.Registry32, RegistryHive.LocalMachine, RALVEVAN_REGISTRY_PATH);
            _hotfixesKeyRegistryWatcher32 = new RegistryWatcher(logger, RegistryView.Registry32, RegistryHive.LocalMachine, HOTFIX_REGISTRY_PATH);

            _hotfixesKeyRegistryWatcher32.RegistrySubtreeChanged += _hotfixesKeyChanged;

            // Decides availability from the Hotfixes subkey's readability in the 32-bit view, not
            // from what changed under the parent key.
            _ralveVanKeyRegistryWatcher32.RegistrySubtreeChanged += new EventHandler((sender, args) =>
            {
                // try and open the key now.  if it's open, we must have done something 
                if (RegistryUtilities.IsKeyAccessibleForReading(RegistryView.Registry32, HOTFIX_REGISTRY_PATH))
                {
                    TraceMsg("RalveVan 32bit view key changed - key is accessible");
                    BroadcastHotfixesKeyAvailable(RegistryView.Registry32);
                }
                else
                {
                    TraceMsg("RalveVan 32bit view key changed - key is NOT accessible");
                    BroadcastHotfixesKeyUnavailable(RegistryView.Registry32);
                }

            });

            // The 64-bit view is only watched on a 64-bit OS; elsewhere the 64-bit watcher fields
            // stay null and nothing raises events for that view.
            if (Environment.Is64BitOperatingSystem)
            {
                TraceMsg("Creating 64 bit registry watchers for {0} and {1}", RALVEVAN_REGISTRY_PATH, HOTFIX_REGISTRY_PATH);
                _ralveVanKeyRegistryWatcher64 = new RegistryWatcher(logger, RegistryView.Registry64, RegistryHive.LocalMachine, RALVEVAN_REGISTRY_PATH);
                _hotfixesKeyRegistryWatcher64 = new RegistryWatcher(logger, RegistryView.Registry64, RegistryHive.LocalMachine, HOTFIX_REGISTRY_PATH);

                _hotfixesKeyRegistryWatcher64.RegistrySubtreeChanged += _hotfixesKeyChanged;

                _ralveVanKeyRegistryWatcher64.RegistrySubtreeChanged += new EventHandler((sender, args) =>
                {
                    // try and open the key now.  if it's open, we must have done something 
                    if (RegistryUtilities.IsKeyAccessibleForReading(RegistryView.Registry64, HOTFIX_REGISTRY_PATH))
                    {
                        TraceMsg("RalveVan 64bit view key changed - key is accessible");
                        BroadcastHotfixesKeyAvailable(RegistryView.Registry64);
                    }
                    else
                    {
                        TraceMsg("RalveVan 64bit view key changed - key is NOT accessible");
                        BroadcastHotfixesKeyUnavailable(RegistryView.Registry64);
                    }
                });
            }

            // Any view other than Registry32 is handled as the 64-bit view, which is only raised
            // on a 64-bit OS where those watchers exist.
            HotfixesKeyAvailable += view =>
            {
                // When watching is disabled nothing is started here; BeginHotfixChangeWatcher
                // later checks readability itself and starts the watchers then.
                if (IsWatchingEnabled)
                {
                    // turn on the appropriate watcher.  attempt to call defensively, in case the watchers were already on...
                    if (view == RegistryView.Registry32)
                    {
                        if (!_watchingHotfix32)
                        {
                            TraceMsg("Hotfixes key in view {0} is available and watcher was not previously turned on.  Now watching", view.ToString());
                            _hotfixesKeyRegistryWatcher32.BeginWatching();
                            _watchingHotfix32 = true;

                            // Take the chance to dispatch the event - this will force a polled read of the registry in case this was a spurious set of a key and there were
                            // already hotfixes installed.
                            if (_hotfixesKeyRegistryWatcher32.KeyHasContents())
                            {
                                RaiseHotfixKeyChangedEvent();
                            }
                        }
                        else
                        {
                            TraceMsg("Hotfixes key in view {0} is available, but the watcher was already watching.  No action taken.", view.ToString());
                        }
                    }
                    else
                    {
                        if (!_watchingHotfix64)
                        {
                            TraceMsg("Hotfixes key in view {0} is available and watcher was not previously turned on.  Now watching", view.ToString());
                            _hotfixesKeyRegistryWatcher64.BeginWatching();
                            _watchingHotfix64 = true;

                            // Take the chance to dispatch the event - this will force a polled read of the registry in case this was a spurious set of a key and there were
                            // already hotfixes installed.
                            if (_hotfixesKeyRegistryWatcher64.KeyHasContents())
                            {
                                RaiseHotfixKeyChangedEvent();
                            }
                        }
                        else
                        {
                            TraceMsg("Hotfixes key in view {0} is available, but the watcher was already watching.  No action taken.", view.ToString());
                        }
                    }
                }
                else
                {
                    TraceMsg("Hotfixes key in view {0} is available, but watching is not turned on.  No action taken.", view.ToString());
                }
            };

            // Stops the watcher for a view whose Hotfixes key can no longer be read, and clears
            // its flag so a later Available event can start it again.
            HotfixesKeyUnavailable += view =>
            {
                if (IsWatchingEnabled)
                {
                    // turn off the appropriate watcher.  attempt to call defensively, in case the watchers were already on...
                    if (view == RegistryView.Registry32)
                    {
                        if (_watchingHotfix32)
                        {
                            TraceMsg("Hotfixes key in view {0} is NOT available, and the watcher is now turned off.", view.ToString());
                            _hotfixesKeyRegistryWatcher32.EndWatching();
                            _watchingHotfix32 = false;
                        }
                        else
                        {
                            TraceMsg("Hotfixes key in view {0} is NOT available, but the watcher was already disabled.  No action taken.", view.ToString());
                        }
                    }
                    else
                    {
                        if (_watchingHotfix64)
                        {
                            TraceMsg("Hotfixes key in view {0} is NOT available, and the watcher is now turned off.", view.ToString());
                            _hotfixesKeyRegistryWatcher64.EndWatching();
                            _watchingHotfix64 = false;
                        }
                        else
                        {
                            TraceMsg("Hotfixes key in view {0} is NOT available, but the watcher was already disabled.  No action taken.", view.ToString());
                        }
                    }
                }
                else
                {
                    TraceMsg("Hotfixes key in view {0} is NOT available, but watching is not enabled.  No action taken.", view.ToString());
                }
            };

            // pump the watchers since there's a chance the key has changed while we've been off.
            TraceMsg("Starting the RalveVan 32 bit watcher");
            // The parent watchers run from construction until Dispose, independent of
            // IsWatchingEnabled.
            _ralveVanKeyRegistryWatcher32.BeginWatching();

            if (Environment.Is64BitOperatingSystem)
            {
                TraceMsg("Starting the RalveVan 64 bit watcher");
                _ralveVanKeyRegistryWatcher64.BeginWatching();
            }

            // Force an update if things exist
            if (RegistryUtilities.IsKeyAccessibleForReading(RegistryView.Registry32, HOTFIX_REGISTRY_PATH))
            {
                TraceMsg("32 bit {0} exists at creation, triggering HotfixesKeyAvailable", HOTFIX_REGISTRY_PATH);
                // IsWatchingEnabled is still false at this point, so the constructor's Available
                // handler only traces; watchers start when BeginHotfixChangeWatcher is called.
                BroadcastHotfixesKeyAvailable(RegistryView.Registry32);
            }

            if (Environment.Is64BitOperatingSystem && RegistryUtilities.IsKeyAccessibleForReading(RegistryView.Registry64, HOTFIX_REGISTRY_PATH))
            {
                TraceMsg("64 bit {0} exists at creation, triggering HotfixesKeyAvailable", HOTFIX_REGISTRY_PATH);
                BroadcastHotfixesKeyAvailable(RegistryView.Registry64);
            }
        }

        /// <summary>
        /// Called from the Available handler so that a newly watched key with existing contents
        /// schedules a broadcast straight away.
        /// </summary>
        private void RaiseHotfixKeyChangedEvent()
        {
            var handler = _hotfixesKeyChanged;
            handler?.Invoke(null, null);
        }

        /// <summary>
        /// Creates a new instance of the class which emits hotfix-change events.
        /// </summary>
        /// <param name="informationSource">The source of hotfixes.  Cannot be null</param>
        public HotfixInformation(IHotfixInformationSource informationSource) : this(informationSource, informationSource?.Logger)
        {
        }

        
        #region IHotfixInformationSource

        /// <summary>
        /// Passes straight through to the wrapped source; the exception is only reachable if the
        /// source field were null, which the constructor rejects.
        /// </summary>
        public IEnumerable<IHotfixRecord> GetHotfixes()
        {
            if (_informationSource != null)
            {
                TraceMsg("Retreiving hotfix information from source with type {0}", _informationSource.GetType().FullName);
                return _informationSource.GetHotfixes();
            }

            throw new BadConfigurationException("No information source");
        }

        public string ComputeHash()
        {
            return ComputeHash(GetHotfixes());
        }

        /// <summary>
        /// Copies the input into a list so it is enumerated only once, both to trace each record
        /// through its ToString and to pass it to the source's ComputeHash.
        /// </summary>
        public string ComputeHash(IEnumerable<IHotfixRecord> hotfixes)
        {
            if (_informationSource != null)
            {
                var hotfixList = new List<IHotfixRecord>(hotfixes);

                TraceMsg("Calculating a hash for a list of hotfixes with {0} entries", hotfixList.Count);
                hotfixList.ForEach(r => TraceMsg("    {0}", r.ToString()));

                string hash = _informationSource.ComputeHash(hotfixList);

                TraceMsg("Hash was calculated to be '{0}'", hash);

                return hash;

            }

            throw new BadConfigurationException("No information source");
        }

        #endregion



        /// <summary>
        /// Enables the monitoring of changes to the installed hotfix state.
        /// </summary>
        public void BeginHotfixChangeWatcher()
        {
            TraceMsg("BeginHotfixChangeWatcher() called");

            // The early return makes repeated calls no-ops, so each watcher is started at most
            // once per enable.
            if (IsWatchingEnabled)
            {
                TraceMsg("Watching is already enabled, noop");

                return;
            }

            // The flag is set before the watchers start, so Available events arriving meanwhile
            // are already handled as enabled.
            IsWatchingEnabled = true;

            lock (_watcherMutex)
            {
                // The watcher is only started when the key is readable now; if it is not, starting
                // waits for the parent watcher to raise HotfixesKeyAvailable.
                if (CanWatchHotfixesKey(RegistryView.Registry32))
                {
                    TraceMsg("Hotfixes key exists in the 32 bit view.  Watcher enabled.");
                    _hotfixesKeyRegistryWatcher32.BeginWatching();
                    _watchingHotfix32 = true;
                }


                if (Environment.Is64BitOperatingSystem && CanWatchHotfixesKey(RegistryView.Registry64))
                {
                    TraceMsg("Hotfixes key exists in the 64 bit view.  Watcher enabled.");
                    _hotfixesKeyRegistryWatcher64.BeginWatching();
                    _watchingHotfix64 = true;
                }
            }
        }

        /// <summary>
        /// Stops monitoring changes to the installed hotfix state.
        /// </summary>
        public void EndHotfixChangeWatcher()
        {
            TraceMsg("EndHotfixChangeWatcher() called");

            if (!IsWatchingEnabled)
            {
                TraceMsg("Watching is already disabled, noop");
                return;
            }

            // Cleared first, so the Available and Unavailable handlers stop toggling watchers
            // while these are being shut down.
            IsWatchingEnabled = false;

            lock (_watcherMutex)
            {
                // Only watchers whose flag is set are stopped; each flag is cleared so a later
                // BeginHotfixChangeWatcher can start that watcher again.
                if (_watchingHotfix32 || _watchingHotfix64)
                {
                    TraceMsg("Disabling active watchers");

                    if (_watchingHotfix32)
                    {
                        TraceMsg("Watching disabled for 32bit key");
                        _hotfixesKeyRegistryWatcher32.EndWatching();
                        _watchingHotfix32 = false;
                    }


                    if (Environment.Is64BitOperatingSystem && _watchingHotfix64)
                    {
                        TraceMsg("Watching disabled for 64bit key");
                        _hotfixesKeyRegistryWatcher64.EndWatching();
                        _watchingHotfix64 = false;
                    }
                }
                else
                {
                    TraceMsg("No active watchers");
                }
            }
        }

        public ILog Logger { get; set; }

        /// <summary>
        /// A plain unsynchronized property; it is read from watcher callbacks as well as from the
        /// Begin and End methods.
        /// </summary>
        public bool IsWatchingEnabled
        {
            get { return _isWatchingEnabled; }
            set { _isWatchingEnabled = value; }
        }

        /// <summary>
        /// Copies the delegate to a local so a concurrent change to the field cannot leave a null
        /// between the check and the call.
        /// </summary>
        private void BroadcastHotfixesKeyAvailable(RegistryView view)
        {
            var handler = HotfixesKeyAvailable;
            handler?.Invoke(view);
        }

        private void BroadcastHotfixesKeyUnavailable(RegistryView view)
        {
            var handler = HotfixesKeyUnavailable;
            handler?.Invoke(view);
        }

        /// <summary>
        /// Only readability is tested; a key that exists but cannot be opened for reading is
        /// treated as unwatchable.
        /// </summary>
        private bool CanWatchHotfixesKey(RegistryView view)
        {
            if (RegistryUtilities.IsKeyAccessibleForReading(view, HOTFIX_REGISTRY_PATH))
            {
                return true;
            }

            return false;
        }

        
        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Only ever called with true here; the _disposed flag makes a second Dispose a no-op.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                TraceEntryExit("{0} instance {1} disposing", GetType().FullName, GetHashCode());

                if (disposing)
                {
                    // The Hotfixes watchers are released under _watcherMutex, so this cannot
                    // interleave with BeginHotfixChangeWatcher or EndHotfixChangeWatcher.
                    lock (_watcherMutex)
                    {

                        if (_hotfixesKeyRegistryWatcher32 != null)
                        {
                            _hotfixesKeyRegistryWatcher32.Dispose();
                            _hotfixesKeyRegistryWatcher32 = null;
                        }

                        if (_hotfixesKeyRegistryWatcher64 != null)
                        {
                            _hotfixesKeyRegistryWatcher64.Dispose();
                            _hotfixesKeyRegistryWatcher64 = null;
                        }
                    }


                    if (_ralveVanKeyRegistryWatcher32 != null)
                    {
                        _ralveVanKeyRegistryWatcher32.Dispose();
                        _ralveVanKeyRegistryWatcher32 = null;
                    }

                    if (_ralveVanKeyRegistryWatcher64 != null)
                    {
                        _ralveVanKeyRegistryWatcher64.Dispose();
                        _ralveVanKeyRegistryWatcher64 = null;
                    }


                    // The wait handle used for scheduled broadcasts is disposed after the
                    // watchers, which are the source of new change notifications.
                    if (_broadcasterCancellationEvent != null)
                    {
                        _broadcasterCancellationEvent.Dispose();
                        _broadcasterCancellationEvent = null;
                    }


                }
                _disposed = true;
            }
        }

        #endregion



        #region Logger Callers

        /// <summary>
        /// These ILog members forward to Logger, and become no-ops when it is null, as with the
        /// single-argument Type constructor.
        /// </summary>
        public void TraceEntryExit(string traceMessage, params object[] args)
        {
            Logger?.TraceEntryExit(traceMessage, args);
        }

        public void TraceMsg(string traceMessage, params object[] args)
        {
            Logger?.TraceMsg(traceMessage, args);
        }

        public void TraceErr(string traceMessage, params object[] args)
        {
            Logger?.TraceErr(traceMessage, args);
        }

        #endregion
    }
}
