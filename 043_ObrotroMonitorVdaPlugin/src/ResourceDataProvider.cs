/*
 * Base for usage providers that keeps three feature flags in sync with the registry. The
 * constructor initializes the agent settings accessors and reads the flags from the FeatureToggle
 * subkey. If the VirtualDesktopAgent key is readable in either registry view, it also starts a
 * watcher whose change event rereads the flags. Two further flags come from the agent settings on
 * each read. Derived classes supply the aggregate payload, the readiness checks and the collection
 * callback, and may store a timer in dataCollection; disposal releases that timer together with
 * the watcher.
 */
using Obrotro.Monitor.VdaPlugin.VdaCommands;
using Obrotro.Monitor.Registry;
using Obrotro.RalveVan;
using System;
using System.Threading;
using Microsoft.Win32;

namespace Obrotro.Monitor.VdaPlugin
{
    /// <summary>
    /// Base for the usage providers. The feature flags are read at construction and again when the
    /// watched VirtualDesktopAgent subtree raises a change event.
    /// </summary>
    internal abstract class ResourceDataProvider : IDisposable
    {
        /// <summary>
        /// Public and settable by derived classes; Dispose disposes and clears it, so a timer
        /// placed here stops with the provider.
        /// </summary>
        public Timer dataCollection;
        protected bool isSimulationMode;
        protected string simulationDataFile;
        private const string VDA_REGISTRY = "SOFTWARE\\Obrotro\\VirtualDesktopAgent";

        private RegistryWatcher ralveVanKeyRegistryWatcher;
        private bool isDisposed;

        public abstract bool IsInitialized { get; }

        public abstract VdaEventPayload Aggregate { get; }

        public abstract bool CanCollect { get; }
        /// <summary>
        /// These start true and are overwritten by InitializeFeatures, once from the constructor
        /// and again on every registry change.
        /// </summary>
        public bool ResourceUtilizationFeatureEnabled { get; private set; } = true;
        public bool ProactiveNotificationsV2FeatureEnabled { get; private set; } = true;
        public bool DiskOperationsFeatureEnabled { get; private set; } = true;

        public bool MachineDataCollectionEnabled
        {
            get
            {
                // Read from the settings accessor on every access rather than cached in a field.
                return VirtualDesktopAgentAccessors.Settings.EnableResourceMonitoring;
            }
        }
        public bool ProcessDataCollectionEnabled
        {
            get
            {
                return VirtualDesktopAgentAccessors.Settings.EnableProcessMonitoring;
            }
        }

        public ResourceDataProvider()
        {
            try
            {
                // An InvalidOperationException from Initialize is swallowed, so construction
                // continues and the feature flags are still read.
                VirtualDesktopAgentAccessors.Initialize();
            }
            catch (InvalidOperationException)
            {
            }

            InitializeFeatures();

            // Check for Feature Flag Registry Toggle
            bool registryPresent32 = RegistryUtilities.IsKeyAccessibleForReading(RegistryView.Registry32, VDA_REGISTRY);
            bool registryPresent64 = RegistryUtilities.IsKeyAccessibleForReading(RegistryView.Registry64, VDA_REGISTRY);
            // The key is probed in both the 32-bit and 64-bit views, but the watcher below uses
            // only the view that matches the OS bitness. For example, a key present only in the
            // 32-bit view on a 64-bit OS still creates a watcher on the 64-bit path.
            if (registryPresent32 | registryPresent64)
            {
                // Register to watch the registry for any feature flag toggle, and respond accordingly.
                PluginLog.TraceMsg("A feature Toggle key exists 32: {0}, 64: {1}", registryPresent32, registryPresent64);
                try
                {
                    RegistryView registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;

                    ralveVanKeyRegistryWatcher = new RegistryWatcher(PluginLog.Instance, registryView, RegistryHive.LocalMachine, VDA_REGISTRY);
                    PluginLog.TraceMsg("Registry watcher initialized for {0} ", VDA_REGISTRY);
                    ralveVanKeyRegistryWatcher.RegistrySubtreeChanged += OnFeatureToggle;
                    // The handler is attached before BeginWatching, so every change event raised
                    // once watching starts reaches OnFeatureToggle.
                    ralveVanKeyRegistryWatcher.BeginWatching();

                }
                catch (Exception e)
                {
                    // A watcher failure is only logged. The flags then keep the values read above
                    // for the provider's lifetime.
                    PluginLog.TraceErr("Error occured in watching Registry {0}", e.Message);
                }
            }

        }
        private void OnFeatureToggle(object sender, EventArgs args)
        {
            PluginLog.TraceEntryExit("Registry change triggered");
            // Rereads all three flags in full on every subtree change, whichever value actually
            // changed.
            InitializeFeatures();
        }

        /// <summary>
        /// Initialise Feature defaults to true and overriden by 0 as registery value.
        /// </summary>
        private void InitializeFeatures()
        {
            RegistryView registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            RegistryHive registryHive = RegistryHive.LocalMachine;
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(registryHive, registryView))
                {
                    using (RegistryKey subKey = baseKey.OpenSubKey(@"SOFTWARE\Obrotro\VirtualDesktopAgent\FeatureToggle"))
                    {
                        // Convert.ToBoolean turns each registry number into a bool: 0 gives false
                        // and any other number gives true. An absent value uses its default, 1 for
                        // the first two and 0 for disk, so a present subkey without
                        // DiskUtilization disables disk operations. A value that cannot be
                        // converted throws and lands in the catch.
                        if (subKey != null)
                        {
                            ResourceUtilizationFeatureEnabled = Convert.ToBoolean(subKey.GetValue("ResourceUtilization", 1));
                            ProactiveNotificationsV2FeatureEnabled = Convert.ToBoolean(subKey.GetValue("ProactiveNotificationsV2", 1));
                            DiskOperationsFeatureEnabled = Convert.ToBoolean(subKey.GetValue("DiskUtilization", 0));
                            PluginLog.TraceMsg("Resource Utilization : {0} , Proactive Notifications (v2): {1}, Disk Utilization: {2}", ResourceUtilizationFeatureEnabled, ProactiveNotificationsV2FeatureEnabled, DiskOperationsFeatureEnabled);
                            return;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                PluginLog.TraceErr("Error occurred in reading Registry {0}", e.Message);
            }
            // Reached when the subkey is missing or reading failed. All three flags, disk
            // included, are then true, unlike the disk default of 0 used when the subkey exists.
            ResourceUtilizationFeatureEnabled = true;
            ProactiveNotificationsV2FeatureEnabled = true;
            DiskOperationsFeatureEnabled = true;
        }

        /// <summary>
        /// The isDisposed flag makes repeat calls no-ops; the timer and watcher are released only
        /// on the Dispose path, never from the finalizer.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!this.isDisposed)
            {
                if (disposing)
                {
                    if (this.dataCollection != null)
                    {
                        this.dataCollection.Dispose();
                        this.dataCollection = null;
                    }

                    if (ralveVanKeyRegistryWatcher != null)
                    {
                        ralveVanKeyRegistryWatcher.Dispose();
                        ralveVanKeyRegistryWatcher = null;
                    }
                }

                this.isDisposed = true;
            }
        }

        /// <summary>
        /// Virtual, so an override that does not call this base method leaves the timer and watcher
        /// undisposed.
        /// </summary>
        public virtual void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~ResourceDataProvider()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Its signature matches TimerCallback, so derived classes can pass it straight to a Timer.
        /// </summary>
        public abstract void OnCollect(object state);
    }
}
