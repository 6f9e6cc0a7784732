/*
 * Coordinates a multi-step component installer. It creates and caches one component object per
 * type, turns the selected component groups into an ordered component list, and then installs,
 * removes or reconfigures that list while reporting progress to a UI. DoAction is the entry point:
 * it clears any pending reboot resume, computes the order with CalculateComponentInstallOrder and
 * a component-to-group map with CreateComponentToGroupMap, then dispatches on the installation
 * mode. The per-component helpers record failures, aborts and reboot levels on the shared
 * InstallationContext, and the mode methods read those flags afterwards to choose an
 * InstallResult. When a reboot interrupts an install, the preferences are saved to an XML resume
 * file and a RunOnce entry restarts a copied installer; ReadUserPreferencesAndInitLog restores
 * that state on the next start.
 */
using System.Threading;
using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Vda.Components;

namespace Obrotro.MetaInstaller
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows.Forms;
    using Obrotro.MetaInstaller.Exceptions;
    using Microsoft.Win32;

    /// <summary>
    /// Drives the component installation.  Service Packs intact.
    /// </summary>
    public class InstallationManager
    {
        /// <summary>
        /// One component instance per concrete type, created lazily by GetComponent, which locks on
        /// this dictionary while reading and adding. The ordering calculation, the removal filter
        /// and the path overrides all work only over components already created here, so a
        /// component that was never requested through GetComponent takes no part in them.
        /// </summary>
        private readonly Dictionary<Type, IInstallableComponent> availableComponents = new Dictionary<Type, IInstallableComponent>();
        /// <summary>
        /// Raised by one when a run resumes from a saved resume file, and lowered by one when a new
        /// reboot resume is scheduled. DoAction's finally block schedules delayed removal of the
        /// reboot folder only while this is above zero, then resets it. Example: a resumed run (1)
        /// that finishes without a new reboot removes the folder; a resumed run (1) that schedules
        /// another reboot drops to 0, so the copied installer stays for the next boot.
        /// </summary>
        private int metainstallerNeedsDelete;
        /// <summary>
        /// Never null after construction: the constructors store an empty list when none is given,
        /// so SearchForIncompatibleProducts can iterate it without a check.
        /// </summary>
        private readonly ICollection<ProductMsiInfo> incompatibleProducts;
        /// <summary>
        /// Guards cachedComponentsList and cachedCompGroupMap. CalculateComponentInstallOrder
        /// acquires it by polling so that it can give up when cancelled, while InvalidateCaches
        /// takes it with a plain lock.
        /// </summary>
        private readonly object _cacheLock = new object();
        /// <summary>
        /// When not null, CalculateComponentInstallOrder returns this list as it is, without
        /// looking at the groups it was given; InvalidateCaches sets it back to null.
        /// </summary>
        private List<IInstallableComponent> cachedComponentsList;
        /// <summary>
        /// Built by the first call to CreateComponentToGroupMap and reused by later calls, whatever
        /// groups they pass, until InvalidateCaches clears it. DoAction clears it in its finally
        /// block, so each action starts from a fresh map.
        /// </summary>
        private IDictionary<IInstallableComponent, IInstallableComponentGroup> cachedCompGroupMap;
        /// <summary>
        /// Name of the DWORD value read and written by DotNetInstalled; 1 means true, anything else
        /// reads as false.
        /// </summary>
        private const string DotNetInstalledRegistryKey     = "DotNetInstalled";

        /// <summary>
        /// Static, so one answer is shared by every manager in the process. Null means no search
        /// has run yet; after the first search it holds the result permanently.
        /// </summary>
        private static bool? foundIncompatibleProduct;

        /// <summary>
        /// DoAction replaces this with a new context on each call, carrying the current UI. The
        /// helper methods record failures, aborts, media problems and reboot levels on it, and the
        /// mode methods read those flags to pick the final result.
        /// </summary>
        public InstallationContext InstallContext { get; set; }

        /// <summary>
        /// Passes no incompatible products, so the constructor substitutes an empty list and
        /// SearchForIncompatibleProducts always reports false for this manager.
        /// </summary>
        public InstallationManager(ProductName productName)
            : this(productName, (ICollection<ProductMsiInfo>)null)
        {
        }

        public InstallationManager(ProductName productName, ICollection<ProductMsiInfo> incompatibleProducts)
        {
            // A missing product name is rejected before any field is set, because GetComponent and
            // the product-specific branches all depend on ProductName.
            if (productName == null)
            {
                throw new MetaInstallerException("Product name is missing", "ProductNameMissing");
            }
            // Substitutes an empty list so that the foreach in SearchForIncompatibleProducts never
            // meets null.
            if (incompatibleProducts == null)
            {
                this.incompatibleProducts = new List<ProductMsiInfo>();
            }
            else
            {
                // The caller's collection is kept by reference, so changes the caller makes to it
                // before the first search are seen by SearchForIncompatibleProducts.
                this.incompatibleProducts = incompatibleProducts;
            }
            this.ProductName = productName;
            // Only traces the creation; components are not created here but on demand through
            // GetComponent.
            Log.TraceMsg("InstallationManager instantiated");
        }

        /// <summary>
        /// Forces the next DoAction to rebuild the component-to-group map and drops any held
        /// component order. DoAction calls this in its finally block, so the caches never outlive
        /// one action unless a caller fills them between actions.
        /// </summary>
        public void InvalidateCaches()
        {
            // Takes the same lock the order calculation holds, so the caches cannot be cleared
            // halfway through a calculation.
            lock (_cacheLock)
            {
                cachedComponentsList = null;
                cachedCompGroupMap = null;
            }
        }

        /// <summary>
        /// Gets/Sets a value indicating whether dotnet install is successful or not.
        /// </summary>
        public static bool DotNetInstalled
        {
            // Returns true only when the value reads as the integer 1. A missing key, a missing
            // value (which defaults to 0), a value of another type (the int cast throws and the
            // exception is swallowed) or any registry error all give false.
            get
            {
                bool val = false;
                try
                {
                    // Opened read-only, so reading needs no write rights to HKLM.
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Obrotro\\", false))
                    {
                        if (null != key)
                        {
                            val = ((int)key.GetValue(DotNetInstalledRegistryKey, 0) == 1);
                        }
                    }
                }
                catch (Exception )
                {
                }
                return val;
            }

            // CreateSubKey opens the key for writing, or creates it if absent. The flag is stored
            // as DWORD 1 or 0.
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Obrotro\\"))
                    {
                        if (null != key)
                        {
                            key.SetValue(DotNetInstalledRegistryKey, value ? 1 : 0, RegistryValueKind.DWord);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures such as missing rights to HKLM are only logged and not thrown, so a
                    // caller cannot tell whether the flag was stored.
                    Log.TraceErr("Unable to record 'DotNetInstalled' in the registry, error {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Checks if any of the available components are being upgraded
        /// </summary>
        public bool UpgradingAnyComponent
        {
            // Looks only at components already created through GetComponent; with none created it
            // returns false. True as soon as any one of them reports UpgradeIsAvailable.
            get
            {
                var values = availableComponents?.Values;
                if (null != values)
                {
                    return values.Any(x => x.UpgradeIsAvailable);
                }
                else
                    return false;
               
            }
        }

        /// <summary>
        /// Flag for indicating the exit of background thread doing component calculation
        /// </summary>
        public bool CancelComponentCalculation { get; set; }

        /// <summary>
        /// Built from the machine-wide application data folder. The path ends in a backslash, so
        /// callers append a file name directly, as the RunOnce setup does with the executable name.
        /// </summary>
        private static string MetaInstallerRebootFolder
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Obrotro\RalveVanSetup\";
            }
        }

        /// <summary>
        /// Checks for the upgrade code held in MpsXenAppUpgradeCode across the whole MsiVersion.Min
        /// to Max range, so any installed version counts.
        /// </summary>
        public static bool IsXenAppInstalled()
        {
            return Msi.IsUpgradeCodeInstalled(MpsXenAppUpgradeCode, MsiVersion.Min, MsiVersion.Max);
        }


        /// <summary>
        /// Gets the product name.
        /// </summary>
        public ProductName ProductName { get; private set; }

        /// <summary>
        /// Resolves the product-specific meta installer component through GetComponent, which
        /// creates it on first use, and strips the spaces from its Name before adding ".xml".
        /// Example: a Name of "A B" gives "AB.xml".
        /// </summary>
        private string ResumePrefsFileName { get { return GetComponent(typeof(MetaInstallerComponent)).Name.Replace(" ", string.Empty) + ".xml"; } }

        /// <summary>
        /// The same path is used to write the resume file before a reboot, to find and read it at
        /// the next start, and to delete it. That keeps the three steps pointing at one file as
        /// long as ProductName and the component Name do not change.
        /// </summary>
        public string ResumePrefsFilePath { get { return Path.Combine(MetaInstallerRebootFolder, ResumePrefsFileName); } }


        /// <summary>
        /// Copied into each new InstallationContext by DoAction, so it must be set before DoAction
        /// is called; the helpers call UI methods without checking for null.
        /// </summary>
        public IInstallationUI UI { get; set; }

        /// <summary>
        /// Fixed MSI upgrade code in registry GUID format, used by the installed check above.
        /// </summary>
        public static string MpsXenAppUpgradeCode { get { return "{C05CE041-63DB-4467-B777-9FCB30013CA2}"; } }

        /// <summary>
        /// Fixed GUID string exposed for callers; nothing in this class reads it.
        /// </summary>
        public static string vDiskComponentx64 { get { return "{9F62F192-E0FB-4615-A686-BD79D40E8970}"; } }
        
        
        /// <summary>
        /// Fixed GUID string exposed for callers; nothing in this class reads it.
        /// </summary>
        public static string vDiskComponentx86 { get { return "{5B29C7B6-30F3-498F-BE56-BC31FDE3F360}"; } }


        /// <summary>
        /// Install a group of components
        /// </summary>
        public InstallResult DoAction(ICollection<IInstallableComponentGroup> componentGroups)
        {
            // Despite its name, this is set to true when a reconfigurable group is found, which
            // lets the reconfigure action go ahead. When it stays false, DoAction returns early.
            bool cancelInstall = false;

            // A fresh context per call means failure flags and reboot levels from an earlier
            // action cannot leak into this one.
            InstallContext = new InstallationContext {UI = UI};
            // The groups are passed to the session controller before the null and empty checks
            // below, so it receives them whatever happens next.
            Session.Controller.GetComponentGroups(componentGroups);

            // Check if to see if user wants to install nothing
            if (componentGroups == null || (componentGroups.Count == 0 &&
                                            InstallationEnvironment.InstallationMode != InstallMode.Remove &&
                                            InstallationEnvironment.InstallationMode != InstallMode.Uninstall &&
                                            InstallationEnvironment.InstallationMode != InstallMode.Reconfigure))
            {
                Log.TraceMsg("Installation component group list is null or empty, taking no action");
                return InstallResult.Success;
            }

            // Check if component group has any reconfigurable components to install
            if (InstallationEnvironment.InstallationMode == InstallMode.Reconfigure)
            {
                // Stops at the first reconfigurable group; one is enough to go on to the full
                // reconfigure path.
                foreach (IInstallableComponentGroup group in componentGroups)
                {
                    if (group.IsReconfigurable())
                    {
                        cancelInstall = true;
                        break;
                    }
                }

                // if none found and the broker agent is installed, then do the broker registry updates.
                if (!cancelInstall)
                {
                    // With no reconfigurable group selected, the only work done is the broker
                    // agent configuration, and only when some version of that component is
                    // installed. Either way the result is Success and no component is touched.
                    if (InstallationEnvironment.Manager.GetComponent<BrokerAgentComponent>()
                        .AVersionIsInstalled)
                    {
                        BrokerAgentComponent.ConfigureBrokerAgent();
                    }
                    else
                    {
                        Log.TraceMsg("Selected component groups are not Reconfigurable. Taking no action.");
                    }
                    return InstallResult.Success;
                }
            }

            // Clears any resume file and RunOnce entry left by an earlier reboot, so a stale entry
            // cannot restart the installer later with outdated preferences while this new action
            // runs.
            CancelPendingRebootResume();

            Log.TraceMsg("Installation action = {0}", InstallationEnvironment.InstallationMode);

            // ResumingGroups is rebuilt from scratch so that it names only this action's groups.
            // These assembly-qualified type names are what the resume file carries if a reboot is
            // scheduled.
            InstallationEnvironment.UserPrefs.ResumingGroups.Clear();

            // Cast throws InvalidCastException if any group is not an InstallableComponentGroup,
            // before any component work starts.
            foreach (var group in componentGroups.Cast<InstallableComponentGroup>())
            {
                InstallationEnvironment.UserPrefs.ResumingGroups.Add(group.GetType().AssemblyQualifiedName);
            }

            // Log component groups selected for install
            {
                // Builds a single trace line that lists every group name, each quoted and followed
                // by a comma.
                string groupLogString = "Groups scheduled for action: ";
                foreach (IInstallableComponentGroup group in componentGroups)
                {
                    groupLogString += "'" + group.Name + "', ";
                }
                Log.TraceMsg(groupLogString);
            }

            // The order is computed first. CalculateComponentInstallOrder calls Initialize on each
            // component it reaches, so dependencies that components add during Initialize already
            // exist when CreateComponentToGroupMap walks AllDependencies.
            var componentsToInstall = this.CalculateComponentInstallOrder(componentGroups);
            // Maps each component to its owning group, so the mode methods can show the right
            // group in the UI and notice group changes.
            var compGroupMap = this.CreateComponentToGroupMap(componentGroups);

            try
            {
                // Only Install, Remove and Reconfigure are acted on. Uninstall, which the
                // empty-list check above lets through, falls to the default branch and returns
                // Aborted.
                switch (InstallationEnvironment.InstallationMode)
                {
                    case InstallMode.Install:
                        return this.DoInstallation(componentGroups, componentsToInstall, compGroupMap);

					    case InstallMode.Remove:
						    return this.DoRemove(componentsToInstall, compGroupMap);

					    case InstallMode.Reconfigure:
                        return DoReconfigure(componentsToInstall, compGroupMap);
                    default:
                        Log.TraceErr("Unknown installation mode has been specified. No action has been taken.");
                        return InstallResult.Aborted;
                }
            }
            catch (Exception ex)
            {
                // Matches the messages thrown by the install and remove loops when the UI reports
                // a cancel ("...was cancelled by user."), so those become UserCanceled; every
                // other exception becomes Failed. The numeric second argument is passed through as
                // given.
                if (ex.Message.Contains("cancelled by user"))
                {
                    Session.Controller.SetResult(InstallResult.UserCanceled, 5);
                }
                else
                {
                    Session.Controller.SetResult(InstallResult.Failed, 7);
                }
                // The UI notification is wrapped so that a failing UI cannot replace the original
                // exception, which the bare throw then rethrows with its stack intact.
                try
                {
                    InstallContext.UI.Error = ex;
                    InstallContext.UI.ActionFailed();
                }
                catch (Exception ex2)
                {
                    Log.TraceErr("Error calling ActionFailed(): " + ex2);
                }
                throw;
            }
            finally
            {
                // Runs on every exit, including the mode methods' early returns and the rethrow,
                // so the component-to-group map built for this action is always dropped.
                InvalidateCaches();

                // Positive only when this run resumed from a resume file and did not schedule a
                // new resume, so the copied installer in the reboot folder is no longer needed.
                if (metainstallerNeedsDelete > 0)
                {
                    CoreUtilities.RemoveDirectoryRecursiveDelayed(MetaInstallerRebootFolder);
                    metainstallerNeedsDelete = 0;
                }
            }
        }


        /// <summary>
        /// Checks every group rather than stopping at the first unsupported one, so each failing
        /// group records its own InvalidPlatform failure on the context. Returns false if any group
        /// failed. CurrentComponentGroup is cleared afterwards so the UI does not keep showing the
        /// last group checked.
        /// </summary>
        private bool CheckPlatform(ICollection<IInstallableComponentGroup> componentGroups)
        {
            bool platformOK = true;

            InstallContext.UI.CurrentComponentGroupAction = GroupAction.CheckingSystem;

            foreach (IInstallableComponentGroup componentGroup in componentGroups)
            {
                InstallContext.UI.CurrentComponentGroup = componentGroup;
                if (!componentGroup.CanInstallOnThisMachine())
                {
                    MetaInstallerException ex = new MetaInstallerException(string.Format(CultureInfo.CurrentCulture,
                       Properties.Resources.CannotInstallInvalidPlatform, componentGroup.Name), "InvalidPlatform");

                    InstallContext.RecordInstallFailure(ex);

                    platformOK = false;
                }
            }

            InstallContext.UI.CurrentComponentGroup = null;

            return platformOK;
        }

        /// <summary>
        /// Get an installable component of the specified type from the cache.  If it doesn't
        /// exist in the cache, we'll create it and add it.
        /// </summary>
        /// <param name="componentType"></param>
        /// <returns></returns>
        public IInstallableComponent GetComponent(Type componentType)
        {
            // Callers ask for the base MetaInstallerComponent type; the branches below swap it for
            // the type matching ProductName. A product with no branch keeps the base type, which
            // is then created as is.
            IInstallableComponent ret;

            //
            // Meta plugins each define their own MetaInstallerComponent, but we expect the 
            // component array to contains the VdaMetaInstallerComponent. Just set the types
            // at this point and things work out nicely
            //
            if (componentType == typeof(MetaInstallerComponent))
            {
                if (ProductName == ProductName.Vda)
                {
                    componentType = typeof(VdaMetaInstallerComponent);
                }
                else if (ProductName == ProductName.Server)
                {
                    componentType = typeof(ServerMetaInstallerComponent);
                }
                else if (ProductName == ProductName.PrintServer)
                {
                    componentType = typeof(PrintServerMetaInstallerComponent);
                }
                else if (ProductName == ProductName.UserCredential)
                {
                    componentType = typeof(UserCredentialMetaInstallerComponent);
                }
                else if (ProductName == ProductName.RemotePC)
                {
                    componentType = typeof(RemotePCMetaInstallerComponent);
                }
                else if (ProductName == ProductName.SR)
                {
                    componentType = typeof(SRMetaInstallerComponent);
                }
                else if (ProductName == ProductName.Connector)
                {
                    componentType = typeof(ConnectorMetaInstallerComponent);
                }
            }

            // The lock keeps two threads from creating two instances of the same type. Each
            // instance is created with this manager as its only constructor argument, so every
            // component type needs a public constructor that takes it. The instance is cached only
            // when creation succeeds. A constructor exception, which Activator wraps in a
            // TargetInvocationException, is logged and rethrown, and nothing is cached, so a later
            // call tries again.
            lock (availableComponents)
            {
                if (!availableComponents.TryGetValue(componentType, out IInstallableComponent comp))
                {
                    try
                    {
                        comp = (IInstallableComponent)Activator.CreateInstance(componentType, new object[] { this });
                        availableComponents.Add(componentType, comp);
                        ret = comp;
                    }
                    catch (Exception e)
                    {
                        Log.TraceErr("Error creating component: '{0}' Exception: '{1}'", componentType.ToString(), e.Message);
                        throw;
                    }
                }
                else
                {
                    ret = comp;
                }
            }

            return ret;
        }

        /// <summary>
        /// For T equal to MetaInstallerComponent, this returns the product-specific instance chosen
        /// by the remapping in GetComponent(Type).
        /// </summary>
        public T GetComponent<T>() where T : IInstallableComponent
        {
            return (T)GetComponent(typeof(T));
        }
        /// <summary>
        /// Switches Properties.Resources.Culture to the invariant culture while Name is read, so
        /// any resource lookup Name makes returns the invariant text, then puts the previous
        /// culture back. The culture setting is shared, so other resource reads during this window
        /// also see the invariant culture.
        /// </summary>
        public static string GetComponentInvariantName<T>(T component) where T : IInstallableComponent
        {
            var oldCulture = Properties.Resources.Culture;
            Properties.Resources.Culture = CultureInfo.InvariantCulture;
            var componentName = component.Name;
            Properties.Resources.Culture = oldCulture;
            return componentName;
        }

        /// <summary>
        /// Creates the component on demand through GetComponent&lt;T&gt; before reading its
        /// invariant name.
        /// </summary>
        public string GetComponentInvariantName<T>()
             where T : IInstallableComponent
        {
            return GetComponentInvariantName(GetComponent<T>());
        }

        /// <summary>
        /// Check to see if the specified component has been excluded
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public bool IsComponentExcluded<T>() where T : IInstallableComponent
        {
            // Compares only the invariant name, first as it is and then with spaces removed,
            // ignoring case. Example: a name "Foo Bar" matches an entry "foo bar" or "FooBar".
            // Unlike IsComponentInExcludeList, the localized name is not tried.
            var componentName = GetComponentInvariantName(GetComponent<T>());
            var excludeList = InstallationEnvironment.UserPrefs.ExcludeComponentsList;
            return excludeList.Contains(componentName, StringComparer.OrdinalIgnoreCase) ||
                   excludeList.Contains(componentName.Replace(" ", string.Empty), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tries to get the component of the specified Type. Returns false if not found and true otherwise
        /// </summary>
        /// <param name="componentType"></param>
        /// <param name="component"></param>
        /// <returns></returns>
        public bool TryGetComponent(Type componentType, out IInstallableComponent component)
        {
            // Looks only among components already created and never creates one, unlike
            // GetComponent. It does not take the lock that GetComponent takes.
            if (availableComponents.TryGetValue(componentType, out component))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Tries to get the component of the specified Type. Returns false if not found and true otherwise
        /// </summary>
        /// <param name="componentType"></param>
        /// <returns></returns>
        public bool TryGetComponent(Type componentType)
        {
            IInstallableComponent value;
            return TryGetComponent(componentType, out value);
        }

        
        /// <summary>
        /// Returns null when CancelComponentCalculation is set at any check, or when the mode is
        /// not Install, Reconfigure or Remove. Otherwise it returns the components in the order
        /// they should be processed for the current InstallationMode.
        /// </summary>
        public List<IInstallableComponent> CalculateComponentInstallOrder(ICollection<IInstallableComponentGroup> groupsToInstall)
        {
            Log.TraceMsg("CalculateComponentInstallOrder Entered");
            // Polls the lock every 20 ms instead of blocking, so a cancel set by another thread
            // can end the wait. When cancelled the method returns null without ever holding the
            // lock, and no Monitor.Exit is reached.
            while (!Monitor.TryEnter(_cacheLock))
            {
                if (CancelComponentCalculation)
                {
                    return null;
                }
                Thread.Sleep(20);
                Log.TraceMsg("Waiting for _cacheLock)");
            }
            try
            {
                // A held list is returned as it is, without checking that it was computed for the
                // same groups.
                if (cachedComponentsList != null)
                {
                    return this.cachedComponentsList;
                }

                // Three separate buckets let prerequisites and downloads be placed ahead of
                // ordinary components whatever order the groups reach them in.
                List<IInstallableComponent> prereqs = new List<IInstallableComponent>();
                List<IInstallableComponent> downloads = new List<IInstallableComponent>();
                List<IInstallableComponent> components = new List<IInstallableComponent>();

                // Every created component starts unvisited. The recursive overload skips any
                // component missing from this dictionary, so only components already in
                // availableComponents can enter the order.
                Dictionary<IInstallableComponent, bool> hasBeenAdded = new Dictionary<IInstallableComponent, bool>();
                // Reinitialize hasBeenAdded cache each time
                foreach (IInstallableComponent component in availableComponents.Values)
                {
                    if (CancelComponentCalculation)
                    {
                        return null;
                    }
                    hasBeenAdded.Add(component, false);
                }

                // iterate each group, adding in dependencies
                foreach (IInstallableComponentGroup group in groupsToInstall)
                {
                    // Components shared by several groups are visited once; later groups find them
                    // already marked and skip them.
                    CalculateComponentInstallOrder(group, ref downloads, ref prereqs, ref components, ref hasBeenAdded, groupsToInstall);
                    if (CancelComponentCalculation)
                    {
                        return null;
                    }
                }

                // Install order is downloads, then prerequisites, then ordinary components. The
                // meta installer component goes first among the ordinary components, or last when
                // upgrading.
                if (InstallationEnvironment.InstallationMode == InstallMode.Install)
                {
                    // Always install the metainstaller
                    IInstallableComponent metainstaller = this.GetComponent(typeof(MetaInstallerComponent));

                    if (InstallationEnvironment.Upgrading)
                    {
                        // Put it at the end of the list if we're upgrading
                        components.Add(metainstaller);
                    }
                    else
                    {
                        // ... and at the beginning 
                        components.Insert(0, metainstaller);
                    }

                    // Place all prerequisites/downloads right at the start of the final component list
                    prereqs.InsertRange(0, downloads);

                    // Excluded components are removed after the meta installer is placed, so the
                    // meta installer itself can also be excluded by name.
                    this.FilterExcludedComponents(components);
                    this.FilterExcludedComponents(prereqs);

                    // Place all prerequisites right at the start of the final component list
                    prereqs.AddRange(components);

                    // Worked example: downloads [D], prereqs [P], components [A, B] and meta
                    // installer M, not upgrading. Components become [M, A, B], prereqs become [D,
                    // P], and the result is [D, P, M, A, B]. When upgrading it is [D, P, A, B, M].
                    return prereqs;
                }
                else if (InstallationEnvironment.InstallationMode == InstallMode.Reconfigure)
                {
                    // Reconfigure returns only the ordinary components. Prerequisites and
                    // downloads found along the way are dropped, and no exclusion filter is
                    // applied.
                    return components;
                }
                else if (InstallationEnvironment.InstallationMode == InstallMode.Remove)
                {
                    // Filter out components links to groups that are not to be removed
                    FilterComponentsToRemove(groupsToInstall, ref components);

                    // Check if we're uninstalling all components
                    bool uninstallAll = true;
                    // The FilterComponentsToRemove call above has already kept out components that
                    // still-installed groups need. This loop then decides whether every installed
                    // group is going away: a group that is not ignored on uninstall, is not fully
                    // NotInstalled, and is not in the selection means something stays, so the meta
                    // installer is kept.
                    foreach (IInstallableComponentGroup group in InstallationEnvironment.AvailableInstallationGroups)
                    {
                        if (!group.IgnoreOnUninstall && (group.RemovalStatus(components) != InstallState.NotInstalled) && !groupsToInstall.Contains(group))
                        {
                            uninstallAll = false;
                            break;
                        }
                        if (CancelComponentCalculation)
                        {
                            return null;
                        }
                    }

                    if (uninstallAll)
                    {
                        // Always remove the metainstaller
                        IInstallableComponent metainstaller = this.GetComponent(typeof(MetaInstallerComponent));
                        // The meta installer component is inserted at the front so that, after the
                        // reversal below, it is removed last.
                        components.Insert(0, metainstaller);
                    }

                    // Reversed because the recursion added dependencies before the components that
                    // need them. Removal must go the other way. Example: [M, A, B], with B
                    // depending on A, becomes [B, A, M].
                    components.Reverse();
                    this.FilterExcludedComponents(components);
                    // Filters the prerequisite list too, although only the components list is
                    // returned in Remove mode.
                    this.FilterExcludedComponents(prereqs);

                    return components;
                }
                else
                {
                    Log.TraceErr("Unexpected Installation mode {0} in CalculateComponentInstallOrder", InstallationEnvironment.InstallationMode);
                    return null;
                }
            }
            catch(Exception ex)
            {
                Log.TraceErr("Failed to load cached objects {0}",ex);
                // Any exception is logged and rethrown; the finally block still releases the lock
                // taken by the polling loop.
                throw;
            }
            finally
            {
                Monitor.Exit(_cacheLock);
            }
        }

        /// <summary>
        /// Changes the given list in place and does nothing when the exclude list is empty. The
        /// index advances only when nothing was removed, because RemoveAt shifts the next item into
        /// the same slot. Example: [A, X, B] with X excluded checks A, removes X, then checks B at
        /// index 1.
        /// </summary>
        public void FilterExcludedComponents(List<IInstallableComponent> components)
        {
            var excludeList = InstallationEnvironment.UserPrefs.ExcludeComponentsList;
            if (excludeList.Count <= 0)
                return;

            for (var i = 0; i < components.Count();)
            {
                if (IsComponentInExcludeList(components[i]))
                {
                    Log.TraceMsg("Component {0} excluded from installation", GetComponentInvariantName(components[i]));
                    components.RemoveAt(i);
                }
                else i++;
            }
        }

        /// <summary>
        /// Tries the current, possibly localized, Name first and falls back to the invariant name.
        /// An exclude entry written in either form therefore matches, each form also tried without
        /// spaces.
        /// </summary>
        public static bool IsComponentInExcludeList(IInstallableComponent component)
        {
            var excludeList = InstallationEnvironment.UserPrefs.ExcludeComponentsList;
            // FindComponentNameInCollection also compares a space-free form of the name.
            var compExcluded = FindComponentNameInCollection(component.Name, excludeList);
            if (!compExcluded)
            {
                compExcluded = FindComponentNameInCollection(GetComponentInvariantName(component), excludeList);
            }
            return compExcluded;
        }

        /// <summary>
        /// Matches the names in the provided component name and compares with all other names passed in the <paramref name="componentList"/>.
        /// </summary>
        /// <param name="componentName"></param>
        /// <param name="componentList"></param>
        /// <returns>true, if there is a match, else false.  </returns>
        public static bool FindComponentNameInCollection(string componentName, IList<string> componentList)
        {
            // First pass: the name as it is, compared without regard to case. Second pass: the
            // name with its spaces removed. Only the component name is stripped, never the list
            // entries, so an entry "Foo Bar" matches "Foo Bar" but an entry with spaces cannot
            // match through the stripped form.
            var found = componentList.Any(excludeName => string.Compare(componentName, excludeName,  StringComparison.OrdinalIgnoreCase) == 0);
            if (!found)
            {
                componentName = componentName.Replace(" ", string.Empty);
                found = componentList.Any(excludeName => string.Compare(componentName, excludeName, StringComparison.OrdinalIgnoreCase) == 0);
            }
            return found;
        }

        /// <summary>
        /// Order matters here. The preferences are written with InstallationResuming set before the
        /// installer copy and the RunOnce entry exist, so the restarted copy finds a resume file
        /// that tells it to carry on. The counter drop at the end keeps DoAction from deleting the
        /// copied installer that the RunOnce entry points at.
        /// </summary>
        private void PrepareInstallationToResumeAfterReboot()
        {
            InstallationEnvironment.UserPrefs.InstallationResuming = true;
            // CDRoot, upgrade state and application type are stored in the preferences because the
            // restarted process has no other record of them; ReadUserPreferencesAndInitLog copies
            // them back.
            InstallationEnvironment.UserPrefs.CDRoot = InstallationEnvironment.CDRoot;
            InstallationEnvironment.UserPrefs.Upgrading = InstallationEnvironment.Upgrading;
            InstallationEnvironment.UserPrefs.ApplicationType = MetaInstallerApplication.ApplicationType;

            // Writes to ResumePrefsFilePath, the same path the next start checks for.
            UserPreferences.WriteToXmlFile(InstallationEnvironment.UserPrefs, ResumePrefsFilePath);

            Session.Controller.SaveToResumeAfterReboot(InstallResult.PartialSuccessAndRebootNeeded);

            Log.TraceMsg("InstallationManager.PrepareInstallationToResumeAfterReboot: Copying meta-installer to folder: {0}", MetaInstallerRebootFolder);

            // The installer is copied to the fixed reboot folder so the RunOnce command can start
            // it after reboot from a known location, independent of where this run was launched.
            CoreUtilities.CopyMetaInstallerToFolder(MetaInstallerRebootFolder);
            
            // With NoResume set, the resume file and the copy still exist but nothing restarts the
            // installer automatically.
            if (!InstallationEnvironment.UserPrefs.NoResume)
            {
                RegistryKey cvRegKey =
                    Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion", true);
                if (cvRegKey == null)
                {
                    throw new MetaInstallerException("Unable to open CurrentVersion registry key for writing",
                                                     "CouldNotOpenRegistryKey");
                }

                // Opens RunOnce for writing, or creates it if absent. Either of these failures
                // throws a MetaInstallerException, which stops the resume setup.
                RegistryKey runOnceKey = cvRegKey.CreateSubKey("RunOnce", RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (runOnceKey == null)
                {
                    throw new MetaInstallerException("Unable to create the RunOnce registry key",
                                                     "CouldNotCreateRegistryKey");
                }

                
                // Only the executable's file name is taken, because the copy in the reboot folder
                // keeps the same name.
                string appName = Path.GetFileName(Application.ExecutablePath);
                
                Log.TraceMsg(@"InstallationManager.PrepareInstallationToResumeAfterReboot: Adding string value to 'RunOnce' sub-key. Value Name: '!RalveVanSetup', Value: '{0}'", MetaInstallerRebootFolder + appName);
                // RunOnce values run once at the next logon. By the Windows convention, a value
                // name starting with "!" is deleted only after its command has run. The command is
                // the copied executable path, with the reboot folder ending in a backslash.
                runOnceKey.SetValue("!RalveVanSetup", MetaInstallerRebootFolder + appName, RegistryValueKind.String);

                cvRegKey.Close();
                runOnceKey.Close();
            }
            // Cancels the raise made when this run itself resumed, so DoAction's finally block
            // keeps the folder the new RunOnce entry relies on.
            metainstallerNeedsDelete--;
        }


        /// <summary>
        /// Must run before logging is used, because every path ends with Log initialized. When a
        /// resume file exists, its preferences replace InstallationEnvironment.UserPrefs, the saved
        /// environment values are restored, and the file is deleted once the CD root verifies. With
        /// no file, the run is marked as a normal start.
        /// </summary>
        public void ReadUserPreferencesAndInitLog(string moduleName)
        {
            // Read temporary external preferences file if we are resuming the installation
            if (File.Exists(ResumePrefsFilePath))
            {
                // If reading fails, the existing preferences stay in place but the restore steps
                // below still run from them.
                try
                {
                    InstallationEnvironment.UserPrefs = UserPreferences.ReadFromXmlFile(ResumePrefsFilePath);
                }
                catch (Exception ex)
                {
                    // Log is initialized inside the catch so that the error itself can be traced;
                    // the finally block initializes it only if this has not happened.
                    Log.Init(moduleName);
                    Log.TraceErr("Problem restoring resume prefs after reboot, exception {0}", ex.Message);
                }
                finally
                {
                    if (!Log.Initialised)
                    {
                        Log.Init(moduleName);
                    }
                }

                try
                {
                    // Marks the process as restarted after a reboot and copies the saved CD root,
                    // upgrade flag and application type back into the live environment objects.
                    MetaInstallerApplication.RestartAfterReboot = true;
                    InstallationEnvironment.CDRoot = InstallationEnvironment.UserPrefs.CDRoot;
                    InstallationEnvironment.UserPrefs.InstallationResuming = true;
                    InstallationEnvironment.Upgrading = InstallationEnvironment.UserPrefs.Upgrading;
                    MetaInstallerApplication.ApplicationType = InstallationEnvironment.UserPrefs.ApplicationType;
                    // This resumed run owns the copied installer, so the counter rises, and
                    // DoAction may remove the reboot folder if no new resume is scheduled.
                    metainstallerNeedsDelete++;
                }
                catch (Exception ex)
                {
                    Log.TraceErr("Problem copying resume prefs to installation environment, exception {0}", ex.Message);
                }

                // Restart / Resume happens before Site Test and ENV test results are processed.
                // This check is to ensure that already the Env test has been run post installation of DB 
                // and store the site test status before deleting the Resume File.
                try
                {
                    // The resume file is deleted only when the saved CD root verifies. If the
                    // media path no longer checks out, the file stays, and a later start will
                    // again treat the run as a resume.
                    VerifyCDRootAndDeleteResumeFilePath();
                }
                catch (Exception ex)
                {
                    Log.TraceErr("Failed verify CD root and delete resume file path, exception {0}", ex.Message);
                }

            }
            else
            {
                // With no resume file the run counts as a fresh start, and the reboot folder is
                // not scheduled for removal.
                MetaInstallerApplication.RestartAfterReboot = false;

                Log.Init(moduleName);
            }
        }

        /// <summary>
        /// Passes a local copy of CDRoot by reference. Any change VerifyCDRoot makes to it is not
        /// written back to InstallationEnvironment.
        /// </summary>
        private void VerifyCDRootAndDeleteResumeFilePath()
        {
            string cdRoot = InstallationEnvironment.CDRoot;
            // Deletion failures are logged, not thrown, so a resume file that cannot be deleted
            // does not stop startup.
            if (InstallationEnvironment.VerifyCDRoot(ref cdRoot))
            {
                try
                {
                    File.Delete(ResumePrefsFilePath);
                    Log.TraceMsg("Successfully deleted Resume.xml file.");
                }
                catch (Exception ex)
                {
                    Log.TraceErr("Resume.xml file could not be deleted, exception {0}", ex.Message);
                }
            }
        }


        /// <summary>
        /// Undoes PrepareInstallationToResumeAfterReboot's two persistent effects, the resume file
        /// and the RunOnce value. It does not remove the copied installer in the reboot folder.
        /// </summary>
        private void CancelPendingRebootResume()
        {
            Log.TraceEntryExit("InstallationManager.CancelPendingRebootResume(): Deleting file : '{0}', if that exists.", ResumePrefsFilePath);
            
            try
            {
                // Every exception is swallowed, including access errors, so a resume file that
                // cannot be deleted does not stop the new action.
                File.Delete(ResumePrefsFilePath);
            }
            catch
            {
                // ignored...file doesn't exist
            }

            Log.TraceMsg(@"Deleting RalveVanSetup command value from registry key: 'Software\Microsoft\Windows\CurrentVersion\RunOnce'.");
            
            // Opened for writing so the value can be deleted. When the RunOnce key does not exist
            // there is nothing to delete and it is skipped.
            RegistryKey key = Registry.LocalMachine.OpenSubKey( @"Software\Microsoft\Windows\CurrentVersion\RunOnce", true);
            if (key != null)
            {
                try
                {
                    // Deletes the same value name written during resume setup; any error,
                    // including a missing value, is swallowed.
                    key.DeleteValue("!RalveVanSetup");
                }
                catch
                {
                    // ignored...value didn't exist
                }

                key.Close();
            }
        }

        //===========================================================================================
        // Private helper functions
        //
        private InstallResult DoInstallation (
            ICollection<IInstallableComponentGroup> componentGroups,
            List<IInstallableComponent> componentsToInstall,
            IDictionary<IInstallableComponent, IInstallableComponentGroup> compGroupMap
            )
        {
            // Runs in stages: platform check, quiet-mode prechecks, initialization of each
            // component, install of each component, then configuration. It maps the flags left on
            // InstallContext to an InstallResult. Any FailedPrecheck return happens before any
            // component is initialized or installed.
            InstallResult ret = InstallResult.Failed;

            // A failed platform check returns FailedPrecheck after CheckPlatform has already
            // recorded a failure on the context for each unsupported group.
            if (!CheckPlatform(componentGroups))
            {
                Log.TraceErr("Canceling deployment due to failed platform check.");
                return InstallResult.FailedPrecheck;
            }

            // Total estimate is the sum of InstallCost plus ConfigureCost over every scheduled
            // component. Example: costs (3+1) and (5+2) give 11.
            InstallContext.UI.EstimatedTotalTime = componentsToInstall.Sum(component => (component.InstallCost) + component.ConfigureCost);

            Log.TraceMsg("Estimated time remaining: {0}", InstallContext.UI.EstimatedTotalTime);
            
            InstallContext.UI.CurrentComponentGroupAction = GroupAction.Initializing;

            // if we're doing IcaTS and performing an upgrade...if we're using quiet install or
            // doing a resumption then kill all the Obrotro services for the
            // sake of MSI sequencing.
            if (componentsToInstall.Any(x => x is UpsClient || x is IcaWS || x is IcaTS) && InstallationEnvironment.Upgrading)
            {
                // Services are stopped only when upgrading, when at least one UpsClient, IcaWS or
                // IcaTS component is scheduled, and when the run is quiet or resuming. A non-null
                // return names the service that would not stop, and the install ends as
                // FailedPrecheck.
                if (InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet ||
                    InstallationEnvironment.UserPrefs.InstallationResuming)
                {
                    var stoppedService = CoreUtilities.StopAllVdaServices(true);
                    if (null != stoppedService)
                    {
                        Log.TraceErr(
                            "Failed to stop service {0}. Installation is aborting. See CTX241268",
                            stoppedService);

                        return InstallResult.FailedPrecheck;
                    }
                }
            }


            // All the prechecks in this block, including the memory and site checks, run only in
            // quiet mode and only when the user has not overridden the media feature check.
            // Interactive runs skip them.
            if (InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet && !InstallationEnvironment.UserPrefs.UserOverridenMediaFeature)
            {
                // When the required media features are missing, a fresh quiet install fails the
                // precheck, but a quiet upgrade only logs that it is bypassing the check and
                // continues.
                if (!CoreUtilities.RequiredFeaturesPresent(CoreUtilities.RequiredFeaturesPresentCase.WindowsN))
                {
                    // There are cases when we are upgrading on windowsn and do not need to fail the upgrade
                    // because of missing feature ennumeration - however, we still need to send a warning message
                    if (InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet && !InstallationEnvironment.Upgrading)
                    {
                        // EventReason carries a short cause string for this failure to the event
                        // logging.
                        Log.TraceErr("Canceling as Pre check failed due to missing Windows Media Feature. Command line /NO_MEDIAFOUNDATION_ACK is required to to acknowledge that Windows Media Feature is not installed and the installation should continue.");
                        Log.EventReason = "missing Windows Media Feature";
                        return InstallResult.FailedPrecheck;
                    }

                    if (InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet && InstallationEnvironment.Upgrading)
                    {
                        Log.TraceMsg("Bypass Windows N/KN pre-check for Windows Media Feature on command line upgrade.");
                    }
                }
                // Unlike the media check, this one fails the precheck for installs and upgrades
                // alike.
                if (!CoreUtilities.RequiredFeaturesPresent(CoreUtilities.RequiredFeaturesPresentCase.Euem))
                {
                    Log.TraceErr("Canceling upgrade / remove as it will fail, can't access HKLM\\Software\\Wow6432Node\\Obrotro\\EUEM\\LoggedEvents. See CTX215992 for more information.");
                    return InstallResult.FailedPrecheck;
                }

                // The spooler check applies only to a fresh Install that is not resuming and that
                // includes an UpsClient, IcaWS or IcaTS component.
                if (componentsToInstall.Any(x => x is UpsClient || x is IcaWS || x is IcaTS)
                    && (int)InstallationEnvironment.InstallationMode == (int)InstallMode.Install
                    && !InstallationEnvironment.UserPrefs.InstallationResuming
                    && !CoreUtilities.RequiredFeaturesPresent(CoreUtilities.RequiredFeaturesPresentCase.Spooler))
                {
                    Log.TraceErr("Canceling upgrade / remove as it will fail. See CTX241337 for more information.");
                    return InstallResult.FailedPrecheck;
                }

                // Check for memory requirements on servers only, and then only during a fresh install
                if (componentGroups.Any(x => x is Obrotro.MetaInstaller.Server.ComponentGroups.BrokerServicesComponentGroup) && (int)InstallationEnvironment.InstallationMode == (int)InstallMode.Install && !InstallationEnvironment.UserPrefs.InstallationResuming)
                {
                    // First throws if no such group exists, but the Any check just above
                    // guarantees one does. The group sets the required memory, and its type name
                    // labels the analytics event.
                    var group = componentGroups.First(x => x is Obrotro.MetaInstaller.Server.ComponentGroups.BrokerServicesComponentGroup);
                    var componentType = group != null ? group.GetType().Name : "Controller";
                    var requiredMemory = (group != null) ? group.TotalPhysicalMemoryRequired : 5120;
                    int currentMemory   = CoreUtilities.GetTotalPhysicalMemory();

                    // Both numbers are compared in the units returned by GetTotalPhysicalMemory
                    // and TotalPhysicalMemoryRequired.
                    if (currentMemory < requiredMemory)
                    {
                        Log.TraceMsg(string.Format(CultureInfo.CurrentCulture, Properties.Resources.WarningPhysicalMemoryCheck));
                        Log.TraceMsg("Required:" + requiredMemory.ToString(CultureInfo.InvariantCulture) + ",Actual:" + currentMemory.ToString(CultureInfo.InvariantCulture));

                        PkgEvent memEvent;
                        // Without IgnoreHWCheckFailure, low memory closes the analytics event as
                        // "cancel" and fails the precheck. With it, the event closes as "ignore"
                        // and installation continues.
                        if (!InstallationEnvironment.UserPrefs.IgnoreHWCheckFailure)
                        {
                            memEvent = Session.Controller.NewPkgEvent("HW LowMe", "prechk", componentType);
                            Session.Controller.ClosePkgEvent(memEvent, currentMemory, "cancel", true);
                            
                            Log.TraceMsg("Cancelling the installation");
                            return InstallResult.FailedPrecheck;
                        }
                        else
                        {
                            memEvent = Session.Controller.NewPkgEvent("HW LowMe", "prechk", componentType);
                            Session.Controller.ClosePkgEvent(memEvent, currentMemory, "ignore", false);
                            
                            Log.TraceMsg("Moving foward with the installation");
                        }
                    }
                }

                // DDC 2411: Checks whether the site is upgradable or not
                if (EnabledFeatures.CheckSiteStateBeforeUpgradePoi)
                {
                    // Site tests run only when the feature is enabled, a broker services group is
                    // selected, the run is an upgrade, and it is not resuming after a reboot.
                    if (componentGroups.Any(x => x is Obrotro.MetaInstaller.Server.ComponentGroups.BrokerServicesComponentGroup) && InstallationEnvironment.Upgrading && !InstallationEnvironment.UserPrefs.InstallationResuming)
                    {
                        Dictionary<TestDefinition, List<TestResult>> tempTestResults = null;

                        // Finish is called on both paths, so the site upgrade controller is closed
                        // whether or not the tests threw. A throw leaves tempTestResults null,
                        // which sends control to the not-run branch below.
                        try
                        {
                            // Run all site tests
                            tempTestResults = EnvTestHelper.RunAllEnvironmentTests(null, null);
                            SiteUpgradeController.Finish();
                        }
                        catch (Exception ex)
                        {
                            SiteUpgradeController.Finish();
                            tempTestResults = null;
                            Log.TraceException(ex);
                        }

                        // The site status is read after the tests and decides whether failures can
                        // be ignored.
                        SiteUpgradeStatus siteUpgradeStatus = EnvTestHelper.GetSiteUpgradeStatus();

                        // Null or empty results go to the else branch, where the site status
                        // explains why no tests ran.
                        if (tempTestResults != null && tempTestResults.Any())
                        {
                            // Process the site test results so that they can be printed
                            EnvTestHelper.ProcessResults(tempTestResults);

                            // Generate the site test report HTML page
                            EnvTestHtmlReportHelper.ConstructTestReport(tempTestResults);

                            // Print failure details
                            EnvTestHelper.PrintFailureDetails(tempTestResults);

                            Log.TraceMsg(@"Site Test Results HTML report is at " + Path.Combine(Log.DefaultLogPath, @"PreliminarySiteTestResult.html"));

                            // Counts as failed when any test failed or when the categories do not
                            // add up to the total. Example: total 10, success 8, warn 1, not run
                            // 0, failed 0 gives 9, not 10, so the run is treated as failed.
                            if (EnvTestHelper.FailedTestCount > 0 || (EnvTestHelper.SuccessTestCount + EnvTestHelper.NotRunTestCount + EnvTestHelper.WarnTestCount) != EnvTestHelper.TotalTestCount)
                            {
                                // If Site Tests failed, add the preliminary site test result html file to the failed log
                                // This is to make sure that during the Rollback operation, the file is removed
                                CoreUtilities.AppendToFailedLogRegistry(Path.Combine(Log.DefaultLogPath, @"PreliminarySiteTestResult.html"));

                                // The result is first set to Fail. The ignore flag may overwrite
                                // it with Ignore; the already-upgraded and permission branches add
                                // only an ignore reason.
                                SiteUpgradeController.SetTestResult("Fail");

                                if (InstallationEnvironment.UserPrefs.IgnoreSiteTestFailure)
                                {
                                    Log.TraceMsg("IGNORE_SITE_TEST_FAILURE flag was set. So, ignoring {0} failed tests.", EnvTestHelper.FailedTestCount);
                                    SiteUpgradeController.SetTestResult("Ignore");
                                    SiteUpgradeController.SetIgnoreReason("IgnoreFlagSet");
                                }
                                else if (siteUpgradeStatus == SiteUpgradeStatus.Upgraded)
                                {
                                    Log.TraceMsg("Failed site tests are ignored because one of the controllers is already upgraded.");
                                    SiteUpgradeController.SetIgnoreReason("AlreadyUpgraded");
                                }
                                else if(siteUpgradeStatus == SiteUpgradeStatus.PermissionDenied)
                                {
                                    Log.TraceMsg("Not Enough Permissions to run one or more site tests.");
                                    SiteUpgradeController.SetIgnoreReason("PermissionDenied");
                                }
                                else
                                {
                                    Log.TraceMsg("Cannot proceed with the upgrade because {0} site tests failed.", EnvTestHelper.FailedTestCount);
                                }
                            }
                            else
                            {
                                SiteUpgradeController.SetTestResult("Pass");
                            }
                        }
                        else
                        {
                            // Checking if any of the controllers in the site has already been upgraded
                            if (siteUpgradeStatus == SiteUpgradeStatus.Upgraded)
                            {
                                // An already-upgraded site is the only not-run case recorded as
                                // Ignore. All the other cases below record Fail with zero metrics.
                                Log.TraceMsg("Site tests were not run.");
                                SiteUpgradeController.SetTestResult("Ignore");
                                SiteUpgradeController.SetIgnoreReason("NotRun");
                                SiteUpgradeController.SetTestResultMetrics(0,0,0,0,0);
                            }
                            // Checking if local user logged in has required site permissions
                            else if (siteUpgradeStatus == SiteUpgradeStatus.PermissionDenied)
                            {
                                Log.TraceMsg("Not Enough Permissions to run one or more site tests.");
                                SiteUpgradeController.SetTestResult("Fail");
                                SiteUpgradeController.SetIgnoreReason("PermissionDenied");
                                SiteUpgradeController.SetTestResultMetrics(0, 0, 0, 0, 0);
                            }
                            // Checking if services were disabled on the controller
                            else if (siteUpgradeStatus == SiteUpgradeStatus.ServiceNotRunning)
                            {
                                
                                    Log.TraceMsg("ObrotroConfigService or ObrotroEnvTestService or ObrotroDelegatedAdmin service is not running. Kindly start the services and retry again.");
                                    SiteUpgradeController.SetTestResult("Fail");
                                    SiteUpgradeController.SetIgnoreReason("ServiceNotRunning");
                                    SiteUpgradeController.SetTestResultMetrics(0, 0, 0, 0, 0);
                                
                                
                            }
                            else if(SiteUpgradeController.GetIgnoreReason().Equals("ServiceInstanceIssue")) 
                            {
                                
                                    SiteUpgradeController.SetTestResult("Fail");
                                    SiteUpgradeController.SetTestResultMetrics(0, 0, 0, 0, 0);
                                
                            }
                            else if (SiteUpgradeController.GetIgnoreReason().Equals("NoEnvTests"))
                            {
                                Log.TraceMsg("Site Tests failed abnormally. Kindly restart the installer");
                                SiteUpgradeController.SetTestResult("Fail");
                                SiteUpgradeController.SetTestResultMetrics(0, 0, 0, 0, 0);
                            }
                            
                            else
                            {
                                Log.TraceMsg("Site Tests failed abnormally. Kindly restart the installer");
                                SiteUpgradeController.SetTestResult("Fail");
                                SiteUpgradeController.SetIgnoreReason("Unknown");
                                SiteUpgradeController.SetTestResultMetrics(0, 0, 0, 0, 0);
                            }

                            // The ignore flag wins over every not-run outcome and turns the
                            // recorded result into Ignore.
                            if (InstallationEnvironment.UserPrefs.IgnoreSiteTestFailure)
                            {
                                SiteUpgradeController.SetTestResult("Ignore");
                                SiteUpgradeController.SetIgnoreReason("IgnoreFlagSet");
                            }
                        }

                        // Upload Telemetry out after each site upgrade install
                        siteUpgradeStatus = EnvTestHelper.GetSiteUpgradeStatus();
                        // Telemetry is uploaded only when the site is not yet upgraded, after
                        // re-reading the status. Upload errors are logged and never stop the
                        // install.
                        if (siteUpgradeStatus != SiteUpgradeStatus.Upgraded)
                        {
                            try
                            {
                                SiteUpgradeController.UploadSiteUpgradeTelemetry();
                            }
                            catch (Exception ex)
                            {
                                Log.TraceMsg("Failed to upload site tests telemetry data. Exception {0}", ex.Message);
                            }
                        }

                        // The install stops here unless the ignore flag is set, the site is
                        // already upgraded, or the controller reports a pass.
                        if ((!InstallationEnvironment.UserPrefs.IgnoreSiteTestFailure) && ((siteUpgradeStatus != SiteUpgradeStatus.Upgraded) && !SiteUpgradeController.IsPass()))
                        {
                            Log.TraceMsg("Site Tests failed. Terminating");
                            // Terminate 
                            return InstallResult.FailedPrecheck;
                        }
                    }
                }
            }


            // Locking-process detection runs for component upgrades, whole-product upgrades and
            // removals, and only in quiet mode. Findings are only logged, so quiet runs continue
            // even when processes may cause failure or an extra reboot.
            if (UpgradingAnyComponent || InstallationEnvironment.Upgrading || (InstallationEnvironment.InstallationMode == InstallMode.Remove))
            {
                if (InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet)
                {
                    IList<LockingProcessInfo> detectedCausingFailure = null;
                    IList<LockingProcessInfo> detectedCausingAdditionalReboot =null;
                    // EntryPointNotFoundException is caught so that a missing native entry point
                    // skips the detection; both lists stay null and nothing is logged.
                    try
                    {
                        detectedCausingFailure =
                        LockedResourceHelper.DetectProcessesThatMayCauseInstallationFailure(componentsToInstall);
                        detectedCausingAdditionalReboot =
                            LockedResourceHelper.DetectProcessesThatMayCauseAdditionalReboot();
                    }
                    catch (EntryPointNotFoundException ex)
                    {
                        Log.TraceException(ex);
                    }
                    if (detectedCausingAdditionalReboot != null &&
                        detectedCausingAdditionalReboot.Any())
                    {
                        var processNames = detectedCausingAdditionalReboot.Select(x => x.ProcessName).ToArray();
                        var processList = String.Join(",", processNames);

                        Log.TraceMsg(
                            "WARNING! Some background processes may cause an additional restart, but continuing in quiet mode.\n Processes Affecting Installation: {0}.",
                            processList);                            
                    }
                    if (detectedCausingFailure != null && detectedCausingFailure.Any())
                    {
                        var processNames = detectedCausingFailure.Select(x => x.ProcessName).ToArray();
                        var processList = String.Join(",", processNames);

                        Log.TraceMsg(
                            "ERROR! Some background processes may cause the installation to fail, but continuing in quiet mode.\n Processes Affecting Installation: {0}.",
                            processList);
                    }
                }
            }
         
            if (EnabledFeatures.CheckSiteStateBeforeUpgradePoi)
            {
                // The site date is set only for a broker services upgrade whose site is still
                // NotUpgraded and which is not resuming, so a resumed or repeated run does not set
                // it again.
                if (componentGroups.Any(x => x is Obrotro.MetaInstaller.Server.ComponentGroups.BrokerServicesComponentGroup) && InstallationEnvironment.Upgrading && EnvTestHelper.GetSiteUpgradeStatus() == SiteUpgradeStatus.NotUpgraded && !InstallationEnvironment.UserPrefs.InstallationResuming)
                {
                    Log.TraceMsg("All set to Upgrade");
                    EnvTestHelper.ConfigureSiteSADate();
                }
            }


            foreach (IInstallableComponent component in componentsToInstall)
            {
                // Each progress event from a component calls the UI's ActionStarted; UI errors are
                // logged and do not reach the component.
                component.ProgressChanged += delegate
                {
                    try
                    {
                        InstallContext.UI.ActionStarted();
                    }
                    catch (Exception ex)
                    {
                        Log.TraceErr("Error calling ActionStarted() in UI: " + ex);
                    }
                };

                // The indexer throws KeyNotFoundException for a component missing from the map.
                // The map covers group components, their dependencies and the meta installer,
                // which are where the ordered list comes from.
                InstallContext.UI.CurrentComponentGroup = compGroupMap[component];
                InstallContext.UI.CurrentComponent = component;

                // Every component is initialized before any is installed. An initialization
                // failure returns Failed at once, before anything has been installed.
                if (!InitializeComponent(component, InstallContext))
                {
                    return InstallResult.Failed;
                }

                // A cancel during initialization returns UserCanceled without throwing, so
                // DoAction's catch block is not involved.
                if (InstallContext.UI.Canceled)
                {
                    Session.Controller.SetResult(InstallResult.UserCanceled, 7);
                    return InstallResult.UserCanceled;
                }
            }

            Log.TraceMsg("All components initialized, starting installations.");

            // Cleared when an install stops early or a configuration fails; it separates a full
            // success from a partial one below.
            bool allInstalled = true;

            // The install and configure stages are skipped when a failure was already recorded
            // during initialization, and the result comes straight from the flags.
            if (!InstallContext.InstallFailed)
            {
                InstallContext.UI.CurrentComponentGroupAction = GroupAction.Installing;
                InstallContext.UI.CurrentComponentGroup = null;

                // Every group gets PrepareInstall before the first component is installed.
                foreach (IInstallableComponentGroup group in componentGroups)
                {
                    group.PrepareInstall();
                }

                foreach (IInstallableComponent component in componentsToInstall)
                {
                    // AllGroupActionsFinished is sent whenever the current group changes from a
                    // non-null one. Example: [A1, A2, B1] sends it between A2 and B1, and again
                    // after the loop for B.
                    if ((InstallContext.UI.CurrentComponentGroup != null) && (InstallContext.UI.CurrentComponentGroup != compGroupMap[component]))
                    {
                        InstallContext.UI.AllGroupActionsFinished();
                    }

                    InstallContext.UI.CurrentComponentGroup = compGroupMap[component];
                    InstallContext.UI.CurrentComponent = component;

                    // InstallComponent returns false on failure, abort, missing media, or when the
                    // reboot level reaches ImmediateReboot. In all of these the remaining
                    // components are left for a later run.
                    if (!InstallComponent(component, InstallContext))
                    {
                        allInstalled = false;
                        break;
                    }

                    // A cancel after a component finishes throws. DoAction's catch block sees the
                    // "cancelled by user" text and records UserCanceled.
                    if (InstallContext.UI.Canceled)
                    {
                        throw new MetaInstallerException("Installation was cancelled by user.", "Canceled");
                    }
                }

                Log.TraceMsg("Install tasks for this session have finished.");

                // Closes the last group shown, since the loop only closes a group when the next
                // one differs.
                if (InstallContext.UI.CurrentComponentGroup != null)
                    InstallContext.UI.AllGroupActionsFinished();

                // Configuration runs only after a full, failure-free install. If the reboot level
                // is LazyReboot and the product's meta installer is neither the Vda nor the
                // RemotePC type, an ImmediateReboot is recorded instead and configuration is
                // skipped. The result branch below then schedules a resume, so configuration
                // happens after the reboot.
                if (allInstalled && !InstallContext.InstallFailed)
                {
                    // For VDA8 installs, we don't do remote session reconfiguration until the machine reboots. However
                    // for VDA7 installs, TCP/ICA listeners may have been removed during an upgrade, so we need to reboot
                    // before configuring.
                    if (InstallContext.RebootLevel == RebootLevel.LazyReboot && !(GetComponent(typeof(MetaInstallerComponent)) is VdaMetaInstallerComponent) && !(GetComponent(typeof(MetaInstallerComponent)) is RemotePCMetaInstallerComponent))
                        InstallContext.RecordRebootEvent(RebootLevel.ImmediateReboot, "Reboot before configuration");
                    else
                    {
                        Log.TraceMsg("About to start post install configuration tasks.");
                        InstallContext.UI.CurrentComponentGroupAction = GroupAction.Configuring;
                        try
                        {
                            // For the Server product, the folder for per-component trace files is
                            // created before configuration; a failure here is logged as non-fatal.
                            if (
                                Equals(InstallationEnvironment.Manager.ProductName, ProductName.Server) &&
                                !Directory.Exists(Path.Combine(Log.DefaultLogPath, @"PIPC Log Files\")))
                            {
                                Directory.CreateDirectory(Path.Combine(Log.DefaultLogPath, @"PIPC Log Files\"));
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.TraceMsg("Non Fatal error. Exception creating Pipc log directory. Exception: {0}", ex.Message );
                        }
                        // For the VDA meta installer, the broker agent configuration runs before
                        // per-component configuration when some version of the broker agent is
                        // installed.
                        if (CoreUtilities.IsVdaMetaInstaller && InstallationEnvironment.Manager.GetComponent<BrokerAgentComponent>().AVersionIsInstalled)
                        {
                            BrokerAgentComponent.ConfigureBrokerAgent();
                        }
                        // Every component is configured, and a failure does not stop the loop: it
                        // only clears allInstalled, so later components still get their chance.
                        foreach (IInstallableComponent component in componentsToInstall)
                        {
                            InstallContext.UI.CurrentComponentGroup = compGroupMap[component];
                            InstallContext.UI.CurrentComponent = component;


                            // Server products allow one retry. Example: the first attempt fails
                            // and the counter becomes 2; since 2 <= 2, a second attempt runs and
                            // the counter becomes 3. Other products make exactly one attempt.
                            var initialAttempt = 1;
                            var seqConfigRetryCount = 1;

                            //PIPC Tracing only if the product type is server - expand for other products in the future
                            if (Equals(InstallationEnvironment.Manager.ProductName, ProductName.Server))
                            {
                                // The retry limit is raised to 2 only for Server.
                                seqConfigRetryCount = 2;

                                //Begin pipc tracing
                                var configScriptParams = new Dictionary<string, string>();
                                // The trace file name includes the component Name, so each
                                // component gets its own trace file in the same folder.
                                configScriptParams.Add("fileName", Path.Combine(Log.DefaultLogPath, @"PIPC Log Files\") + "PipcLog-" + component.Name + ".etl");
                                configScriptParams.Add("name", component.Name);
                                var modes = new List<string>();

                                CoreUtilities.ExecuteLogSetupScript(configScriptParams, modes);
                            }

                            // Attempt configuration once always - and upto retry if seqConfigRetryCount != 1
                            var configurationSuccesful = false;
                            // do-while guarantees at least one attempt, and a success ends the
                            // loop early.
                            do
                            {
                                configurationSuccesful = ConfigureComponent(component, InstallContext);
                                initialAttempt += 1;
                            } while (initialAttempt <= seqConfigRetryCount && !configurationSuccesful);

                            // The trace started above is stopped for the same component name,
                            // whatever the outcome.
                            if (Equals(InstallationEnvironment.Manager.ProductName, ProductName.Server))
                            {
                                
                                Log.TraceMsg("Stop Pipc tracing");
                                //Stop pipc tracing
                                var configScriptParams = new Dictionary<string, string>
                                {
                                    {"name", component.Name}
                                };
                                var modes = new List<string> { "stop" };

                                CoreUtilities.ExecuteLogSetupScript(configScriptParams, modes);
                            }

                            // Only 1 retry is attempted...no more needed
                            if (!configurationSuccesful)
                            {
                                // A failed configuration makes the result partial at best. For
                                // Server, the component's trace file is added to the failed log
                                // registry.
                                allInstalled = false;
                                if (Equals(InstallationEnvironment.Manager.ProductName, ProductName.Server))
                                {
                                    //add the current trace to the failure log
                                    CoreUtilities.AppendToFailedLogRegistry(Path.Combine(Log.DefaultLogPath, @"PIPC Log Files\") + "PipcLog-" + component.Name + ".etl");                            
                                }
                            }
                        }
                    }
                }
            }

            // The flags are checked in a fixed order: hard failure, non-fatal error, abort, media
            // failure, then the success paths. The first flag set decides the result.
            if (InstallContext.InstallFailed)
            {
                Log.TraceMsg("Installation failed");

                // Any recorded reboot level above zero turns the failure into
                // FailureAndRebootNeeded.
                if (InstallContext.RebootLevel > 0)
                    ret = InstallResult.FailureAndRebootNeeded;
                else
                    ret = InstallResult.Failed;


                Session.Controller.SetResult(ret, 10);


                try
                {
                    InstallContext.UI.ActionFailed();
                }
                catch (Exception ex)
                {
                    Log.TraceErr("Error calling ActionFailed(): " + ex);
                }
            }
            else if (InstallContext.InstallNonfatalError)
            {
                // A non-fatal configuration error yields PartialSuccess, or
                // PartialSuccessAndRebootNeeded with a reboot pending; the UI is still told the
                // action failed.
                if (InstallContext.RebootLevel > 0)
                    ret = InstallResult.PartialSuccessAndRebootNeeded;
                else
                    ret = InstallResult.PartialSuccess;


                try
                {
                    InstallContext.UI.ActionFailed();
                }
                catch (Exception ex)
                {
                    Log.TraceErr("Error calling ActionFailed(): " + ex);
                }
            }
            else if (InstallContext.InstallAborted)
            {
                // An abort, such as media not redistributed or a component not installed at
                // configure time, is reported as UserCanceled with the UI's current group and
                // component cleared.
                InstallContext.UI.CurrentComponentGroup = null;
                InstallContext.UI.CurrentComponent = null;
                ret = InstallResult.UserCanceled;
            }
            else if (InstallContext.InstallFailedMedia)
            {
                // The media failure is recorded with the session controller before the UI hears of
                // it.
                Log.TraceMsg("Installation failed due to media check failure");

                ret = InstallResult.FailedMedia;
                
                Session.Controller.SetResult(ret, 11);
                
                try
                {
                    InstallContext.UI.ActionFailed();
                }
                catch (Exception ex)
                {
                    Log.TraceErr("Error calling ActionFailed(): " + ex);
                }
            }
            else
            {
                InstallContext.UI.CurrentComponentGroup = null;
                InstallContext.UI.CurrentComponent = null;

                // With no reboot pending, a full install is Success and a partial one
                // PartialSuccess. A level at or above ImmediateReboot schedules a resume after
                // reboot. A level above zero but below ImmediateReboot is SuccessRebootNeeded.
                if (allInstalled && (InstallContext.RebootLevel <= 0))
                {
                    Log.TraceMsg("Installation completed successfully");
                    ret = InstallResult.Success;

                    try
                    {
                        InstallContext.UI.AllActionsFinished();
                    }
                    catch (Exception ex)
                    {
                        Log.TraceErr("Error calling AllActionsFinished(): " + ex);
                    }
                }
                else if (InstallContext.RebootLevel <= 0)
                {
                    Log.TraceMsg("Installation partially complete");
                    ret = InstallResult.PartialSuccess;
                }
                else if (InstallContext.RebootLevel >= RebootLevel.ImmediateReboot)
                {
                    // The install loop stops at ImmediateReboot, so the remaining components are
                    // carried over by saving the preferences and setting up the RunOnce restart.
                    ret = InstallResult.PartialSuccessAndRebootNeeded;
                    Log.TraceMsg("Installation partially complete, reboot is required");
                    PrepareInstallationToResumeAfterReboot();
                }
                else
                {
                    Log.TraceMsg("Installation complete, reboot needed");
                    ret = InstallResult.SuccessRebootNeeded;
                }

                // For the Vda and RemotePC meta installers, the environment mode from the
                // preferences is written only when the value is absent, so an existing setting is
                // never overwritten.
                if ((GetComponent(typeof(MetaInstallerComponent)) is VdaMetaInstallerComponent || GetComponent(typeof(MetaInstallerComponent)) is RemotePCMetaInstallerComponent))
                {
                    if (!RegistryUtilities.CheckRegKeyRegValueExists(@"Software\Obrotro\MetaInstall", "VdaEnvironment"))
                    {
                        RegistryUtilities.SetRegValue(@"Software\Obrotro\MetaInstall", "VdaEnvironment", InstallationEnvironment.UserPrefs.VdaEnvironmentMode, RegistryValueKind.DWord); // defaults to traditional = 0 but can be 1
                    }
                }
            }

            // Set MacAddress and MachineID Regsettings which will be used by Telemetry code
            RegSettings.IsMatch("Mac", CoreUtilities.GetMacAddress(), true);
            // The machine id is derived from the MAC address; the same derivation is registered
            // below in "D" GUID format.
            Session.Controller.MachineGuid = EnvironmentTools.GetMacMachineId(CoreUtilities.GetMacAddress());
            // Registration failures are ignored and cannot change the result already chosen.
            try
            {
                // Writing the regsettings globally , which is used for prepush upgrade for host services versions, which dont have code to write the known values.
                RegSettings.Register("Mac", CoreUtilities.GetMacAddress());
                RegSettings.Register("MachineID", EnvironmentTools.GetMacMachineId(CoreUtilities.GetMacAddress()).ToString("D"));
            }
            catch (Exception)
            {
                //Ignore. Regsettings is a best effort here.
            }

            return ret;
        }

        private InstallResult DoRemove(
            List<IInstallableComponent> componentsToRemove,
            IDictionary<IInstallableComponent, IInstallableComponentGroup> compGroupMap
            )
        {
            // Stays Failed unless the result checks below choose another value.
            InstallResult ret = InstallResult.Failed;

            // The estimate uses UninstallCost, the only cost that applies to removal.
            InstallContext.UI.EstimatedTotalTime = componentsToRemove.Sum(component => component.UninstallCost);

            Log.TraceMsg("Estimated time remaining: {0}", InstallContext.UI.EstimatedTotalTime);

            InstallContext.UI.CurrentComponentGroupAction = GroupAction.Initializing;

            // Components are initialized without updating the UI's current group. A cancel here
            // returns Failed, not UserCanceled, and does not throw.
            foreach (IInstallableComponent component in componentsToRemove)
            {
                if (!InitializeComponent(component, InstallContext))
                {
                    return InstallResult.Failed;
                }

                if (InstallContext.UI.Canceled)
                {
                    return InstallResult.Failed;
                }
            }

            // CurrentComponentGroup is reset so that the first component does not trigger
            // AllGroupActionsFinished.
            InstallContext.UI.CurrentComponentGroupAction = GroupAction.Removing;
            InstallContext.UI.CurrentComponentGroup = null;

            foreach (IInstallableComponent component in componentsToRemove)
            {
                if ((InstallContext.UI.CurrentComponentGroup != null) && (InstallContext.UI.CurrentComponentGroup != compGroupMap[component]))
                {
                    InstallContext.UI.AllGroupActionsFinished();
                }

                InstallContext.UI.CurrentComponentGroup = compGroupMap[component];
                InstallContext.UI.CurrentComponent = component;

                // RemoveComponent returns false on failure or when the reboot level reaches
                // ImmediateReboot, and the remaining components are left installed.
                if (!RemoveComponent(component, InstallContext))
                {
                    break;
                }

                // A cancel after a removal throws; DoAction's catch turns its "cancelled by user"
                // text into UserCanceled.
                if (InstallContext.UI.Canceled)
                {
                    throw new MetaInstallerException("Uninstallation was cancelled by user.", "Canceled");
                }
            }

            if (InstallContext.UI.CurrentComponentGroup != null)
                InstallContext.UI.AllGroupActionsFinished();

            // Unlike DoInstallation, a failure here closes the session controller with the result
            // instead of setting it.
            if (InstallContext.InstallFailed)
            {
                Log.TraceMsg("Remove failed");

                // Any reboot level other than NoReboot, including lazy levels, makes the failure
                // FailureAndRebootNeeded.
                if (InstallContext.RebootLevel != RebootLevel.NoReboot)
                    ret = InstallResult.FailureAndRebootNeeded;
                else
                    ret = InstallResult.Failed;

                Session.Controller.Close(ret);

                try
                {
                    InstallContext.UI.ActionFailed();
                }
                catch (Exception ex)
                {
                    Log.TraceErr("Error calling ActionFailed(): " + ex);
                }
            }
            else if (InstallContext.RebootLevel == RebootLevel.NoReboot)
            {
                // Success needs both no recorded failure and no reboot level at all; any pending
                // reboot gives PartialSuccessAndRebootNeeded below.
                Log.TraceMsg("Remove completed successfully");
                ret = InstallResult.Success;

                try
                {
                    InstallContext.UI.AllActionsFinished();
                }
                catch (Exception ex)
                {
                    Log.TraceErr("Error calling AllActionsFinished(): " + ex);
                }
            }
            else
            {
                Log.TraceMsg("Remove partially complete");
                ret = InstallResult.PartialSuccessAndRebootNeeded;
            }

            return ret;
        }

        private InstallResult DoReconfigure(
            List<IInstallableComponent> componentsToReconfigure,
            IDictionary<IInstallableComponent, IInstallableComponentGroup> compGroupMap
            )
        {
            // Stays Failed when a failure is recorded, and that value is what the session
            // controller is closed with.
            InstallResult ret = InstallResult.Failed;

            // Only ConfigureCost counts, because reconfiguration installs nothing.
            InstallContext.UI.EstimatedTotalTime = componentsToReconfigure.Sum(component => component.ConfigureCost);

            Log.TraceMsg("Estimated time remaining: {0}", InstallContext.UI.EstimatedTotalTime);

            InstallContext.UI.CurrentComponentGroupAction = GroupAction.Configuring;

            // The UI shows each component's group even for components that are skipped.
            foreach (IInstallableComponent component in componentsToReconfigure)
            {
                InstallContext.UI.CurrentComponentGroup = compGroupMap[component];
                InstallContext.UI.CurrentComponent = component;

                // Non-reconfigurable components are skipped, not treated as failures.
                if (!component.IsReconfigurable())
                {
                    Log.TraceMsg("Component {0} is not Re-Configurable. Skipping component.", component.Name);
                    continue;
                }

                // A failed reconfigure stops the loop; ReconfigureComponent has already recorded
                // the failure on the context.
                if (!ReconfigureComponent(component, InstallContext))
                {
                    break;
                }
            }

            // Called once for the whole run, since this loop does not track group changes.
            InstallContext.UI.AllGroupActionsFinished();

            if (InstallContext.InstallFailed)
            {
                Log.TraceMsg("Re-configure failed");

                Session.Controller.Close(ret);

                try
                {
                    InstallContext.UI.ActionFailed();
                }
                catch (Exception ex)
                {
                    Log.TraceErr("Error calling ActionFailed(): " + ex);
                }
            }
            else
            {
                Log.TraceMsg("Re-configuration of components completed successfully");

                // Success becomes PartialSuccessAndRebootNeeded when any reboot level above zero
                // was recorded.
                if (InstallContext.RebootLevel > 0)
                    ret = InstallResult.PartialSuccessAndRebootNeeded;
                else
                    ret = InstallResult.Success;

                try
                {
                    InstallContext.UI.AllActionsFinished();
                }
                catch (Exception ex)
                {
                    Log.TraceErr("Error calling AllActionsFinished(): " + ex);
                }
            }

            return ret;
        }

        /// <summary>
        /// Creates a map between components and their owning groups.  If one doesn't exist because
        /// the component was added as a Dependency or Prerquisite, it won't be added.
        /// </summary>
        /// <returns></returns>
        private IDictionary<IInstallableComponent, IInstallableComponentGroup> CreateComponentToGroupMap(ICollection<IInstallableComponentGroup> groups)
        {
            // A held map is returned regardless of the groups passed; DoAction clears it in its
            // finally block.
            if (this.cachedCompGroupMap != null)
            {
                return this.cachedCompGroupMap;
            }

            Dictionary<IInstallableComponent, IInstallableComponentGroup> ret = new Dictionary<IInstallableComponent, IInstallableComponentGroup>();

            // A component listed directly in several groups maps to the last of them, because the
            // plain indexer assignment overwrites. A dependency maps to the first group that
            // reaches it, unless a later group lists it directly, which overwrites it. Example:
            // groups G1 then G2 both listing C gives C to G2.
            foreach (IInstallableComponentGroup group in groups)
            {
                foreach (IInstallableComponent component in group.Components)
                {
                    ret[component] = group;

                    //Prerequisites are easy to add this way since they are in the list at the time of creation
                    //but dependencies are added later by the component itself.
                    //Because of that, this will work everywhere but where component.Dependencies is accessed before component.AllDependencies
                    //The main issue case for that is the AlwaysOnComputerGroupComponent, which accesses Dependencies in Initialize.
                    foreach (IInstallableComponent dependency in component.AllDependencies)
                    {
                        IInstallableComponentGroup depGroup;
                        if (!ret.TryGetValue(dependency, out depGroup))
                        {
                            // Prerequisites map to null, which makes the install and remove loops
                            // treat them as belonging to no group when deciding on
                            // AllGroupActionsFinished.
                            if (dependency.IsPrerequisite)
                            {
                                // Prereqs don't get explicitly associated with a component group
                                ret[dependency] = null;
                            }
                            else
                            {
                                // Dependencies need to be associated with a container, arbitrarily use first in the list
                                ret[dependency] = group;
                            }
                        }
                    }
                }
            }

            // always put metainstaller in no group
            IInstallableComponent metainstaller = InstallationEnvironment.Manager.GetComponent(typeof(MetaInstallerComponent));
            // Set last so that it overwrites any group a listing may have given the meta
            // installer; it always maps to null.
            ret[metainstaller] = null;

            cachedCompGroupMap = ret;

            return ret;
        }

        /// <summary>
        /// Visits each component of the group in listed order; a cancel checked on entry leaves the
        /// lists untouched.
        /// </summary>
        private void CalculateComponentInstallOrder(IInstallableComponentGroup group, ref List<IInstallableComponent> downloads, ref List<IInstallableComponent> prereqs, ref List<IInstallableComponent> components, ref Dictionary<IInstallableComponent, bool> hasBeenAdded, ICollection<IInstallableComponentGroup> groupsToInstall)
        {
            if (CancelComponentCalculation)
            {
                return;
            }
                        
            foreach (IInstallableComponent component in group.Components)
            {
                CalculateComponentInstallOrder(component, ref downloads, ref prereqs, ref components, ref hasBeenAdded, groupsToInstall);
            }
        }

        /// <summary>
        /// This method checks if the component's requirements and dependecies are satisfied by the the reference count of groups that are requested for either install or re-configure. 
        /// In corner cases, this will check the groups installed on the machine when not explicitly requested during install or re-configure.
        /// </summary>
        /// <param name="component"></param>
        /// <param name="groupsToInstall"></param>
        /// <returns></returns>
        private static bool CheckComponentGroupRequirementsOnInstall(IInstallableComponent component, ICollection<IInstallableComponentGroup> groupsToInstall)
        {
            // Every required group type must be satisfied, and an empty RequiredGroups list
            // returns true. A type counts as satisfied when a group of that type is selected, or
            // else when the available group of that type is in any state other than NotInstalled.
            foreach (Type groupType in component.RequiredGroups)
            {
                bool groupFound = groupsToInstall.Any(group => group.GetType() == groupType);
                if (!groupFound)
                {
                    foreach (var group in InstallationEnvironment.AvailableInstallationGroups)
                    {
                        if (group.GetType() == groupType)
                        {
                            // The first available group of the matching type decides; if it is
                            // NotInstalled, the search stops unsatisfied and the method returns
                            // false.
                            if (group.InstallationStatus() == InstallState.NotInstalled)
                                break;

                            groupFound = true;
                            break;
                        }
                    }
                }

                if (!groupFound)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Depth-first walk that appends each component after its dependencies, so dependencies
        /// always come earlier in the buckets. hasBeenAdded marks a component visited whether or
        /// not it was added, so shared components are judged once.
        /// </summary>
        private void CalculateComponentInstallOrder(IInstallableComponent component, ref List<IInstallableComponent> downloads, ref List<IInstallableComponent> prereqs, ref List<IInstallableComponent> components, ref Dictionary<IInstallableComponent, bool> hasBeenAdded, ICollection<IInstallableComponentGroup> groupsToInstall)
        {
            if (CancelComponentCalculation)
            {
                return;
            }
            
            // With NoPrerequisites set, prerequisites are skipped and not marked visited; every
            // path that reaches one skips it again.
            if (InstallationEnvironment.UserPrefs.NoPrerequisites && component.IsPrerequisite)
            {
                return; 
            }

            // Components never created through GetComponent are not in the dictionary and are
            // ignored, along with their dependencies.
            if (!hasBeenAdded.ContainsKey(component))
            {
                return;
            }

            if (hasBeenAdded[component])
            {
                return;
            }

            // Initialize runs before Dependencies is read, because components may fill their
            // dependency list during initialization.
            component.Initialize(this);

            foreach (IInstallableComponent dep in component.Dependencies)
            {
                // Removal does not follow prerequisite dependencies, so prerequisites are never
                // scheduled for removal by this walk.
                if (!dep.IsPrerequisite || InstallationEnvironment.InstallationMode != InstallMode.Remove)
                    CalculateComponentInstallOrder(dep, ref downloads, ref prereqs, ref components, ref hasBeenAdded, groupsToInstall);
            }
            
            bool addToComponentsList = false;

            // Check groups to Add component when a install is being performed
            if ((int)InstallationEnvironment.InstallationMode == (int) InstallMode.Install)
            {
                // For Install, a component is a candidate when it is not installed, needs
                // configuring, or is a non-prerequisite while resuming, so that resumed components
                // get configured again. It is added only when its required groups are satisfied.
                if (!component.AlreadyInstalled || component.NeedsConfiguring || (!component.IsPrerequisite && InstallationEnvironment.UserPrefs.InstallationResuming))
                    addToComponentsList = CheckComponentGroupRequirementsOnInstall(component, groupsToInstall);
            }
            // Add component if its re-configurable
            else if (InstallationEnvironment.InstallationMode == InstallMode.Reconfigure && component.AVersionIsInstalled)
            {
                // Reconfigure and Remove both take any component that has some version installed,
                // with no group requirement check.
                addToComponentsList = true;
            }
            // Add component if it is Installed
            else if (InstallationEnvironment.InstallationMode == InstallMode.Remove && component.AVersionIsInstalled)
            {
                addToComponentsList = true;
            }

            if (addToComponentsList)
            {
                if (component.IsPrerequisite)
                {
                    #region PREREQ INCLUSION

                    // Check the user prefs to see if we want to include the prereq
                    bool includePrereq = true;

                    // Two prerequisites are gated by preferences, compared by reference with the
                    // cached instances; every other prerequisite is always included.
                    if (component == GetComponent(typeof(SqlExpressComponent)))
                        includePrereq = InstallationEnvironment.UserPrefs.InstallSqlServer;
                    else if (component == GetComponent(typeof(RemoteAssistanceComponent)))
                        includePrereq = InstallationEnvironment.UserPrefs.InstallRemoteAssistance;

                    #endregion

                    if (includePrereq)
                    {
                        // Downloads go to their own bucket, which the Install branch places ahead
                        // of the other prerequisites.
                        if (component.IsDownload)
                            downloads.Add(component);
                        else prereqs.Add(component);
                    }
                }
                else
                {
                    components.Add(component);
                }
            }

            // Marked after the dependencies are walked, so the component is appended only once
            // even when several dependents reach it.
            hasBeenAdded[component] = true;
        }

        /// <summary>
        /// Removes from componentsToRemove, in place, every component that a group staying
        /// installed still needs. Example: C is used by installed groups G1 and G2 and only G1 is
        /// being removed, so C keeps a reference to G2 and is unscheduled.
        /// </summary>
        public void FilterComponentsToRemove(ICollection<IInstallableComponentGroup> groupsToRemove, ref List<IInstallableComponent> componentsToRemove)
        {
            string removedComponents;
            Dictionary<IInstallableComponent, Dictionary<IInstallableComponentGroup, IInstallableComponentGroup>> references =
               new Dictionary<IInstallableComponent, Dictionary<IInstallableComponentGroup, IInstallableComponentGroup>>(availableComponents.Count);

            // Every created component starts with an empty set of referencing groups. Components
            // and dependencies of installed groups must already exist in availableComponents, or
            // the indexers below throw KeyNotFoundException.
            foreach (IInstallableComponent component in availableComponents.Values)
            {
                if (CancelComponentCalculation)
                {
                    return;
                }
                references[component] = new Dictionary<IInstallableComponentGroup, IInstallableComponentGroup>();
            }

            // Counting up how many references in each installed group
            // to each component
            foreach (IInstallableComponentGroup g in InstallationEnvironment.AvailableInstallationGroups)
            {
                // A cancel returns early and leaves componentsToRemove unchanged.
                if (CancelComponentCalculation)
                {
                    return;
                }
                // Only groups reporting Installed count as references; partially installed groups
                // are ignored.
                if (g.InstallationStatus() == InstallState.Installed)
                {
                    foreach (IInstallableComponent component in g.Components)
                    {
                        if (CancelComponentCalculation)
                        {
                            return;
                        }
                        // The group is used as both key and value, so the inner dictionary works
                        // as a set with no duplicate entries.
                        references[component][g] = g;

                        foreach (IInstallableComponent dep in component.AllDependencies)
                        {
                            if (CancelComponentCalculation)
                            {
                                return;
                            }
                            references[dep][g] = g;
                        }
                    }
                }
            }


            // Figure out which components are still needed by groups that stay installed
            List<IInstallableComponent> stillReferenced = new List<IInstallableComponent>();

            // Each component being removed drops references from the groups being removed.
            // Anything left means another installed group still uses it.
            foreach (IInstallableComponent component in componentsToRemove)
            {
                Dictionary<IInstallableComponentGroup, IInstallableComponentGroup> compRefs = references[component];

                foreach (InstallableComponentGroup group in groupsToRemove)
                {
                    if (CancelComponentCalculation)
                    {
                        return;
                    }
                    // If the component requires this group, it goes along with the group
                    if (component.RequiredGroups.Any(groupType => group.GetType() == groupType))
                    {
                        // A component that requires a group being removed goes with that group,
                        // even when other groups still reference it.
                        compRefs.Clear();
                        break;
                    }
                    else
                        compRefs.Remove(group);
                }

                if (compRefs.Count != 0)
                    stillReferenced.Add(component);
            }

            removedComponents = "";
            // Remove the components form the list
            foreach (IInstallableComponent component in stillReferenced)
            {
                // Components are dropped after the loop rather than inside it, because the loop
                // enumerates componentsToRemove.
                componentsToRemove.Remove(component);
                removedComponents += "'" + component.Name + "', ";
            }

            if (!string.IsNullOrEmpty(removedComponents))
                Log.TraceMsg("The following components have been unscheduled due to existing dependencies: {0}", removedComponents);
        }

        /// <summary>
        /// Applies preference overrides per component type name. An entry with an empty path
        /// removes that component from availableComponents, so it is skipped by later ordering. A
        /// component that does not support ChangeDefaultPath stops the whole method with a new
        /// NotImplementedException.
        /// </summary>
        public void ModifyComponentDefaultPath()
        {
            if (InstallationEnvironment.UserPrefs.ComponentAlternatePaths.Count != 0)
            {
                foreach (ComponentAlternatePath path in InstallationEnvironment.UserPrefs.ComponentAlternatePaths)
                {
                    // Type.GetType resolves the name stored in the preferences, which must be one
                    // the runtime can find.
                    Type t = Type.GetType(path.ComponentName);
                    if (availableComponents.ContainsKey(t))
                    {
                        if (String.IsNullOrEmpty(path.AlternatePath))
                        {
                            availableComponents.Remove(t);
                            Log.TraceMsg("Component removed from available components : {0} ", path.ComponentName);
                        }
                        else
                        {
                            try
                            {
                                // Changes the cached instance itself, so every later GetComponent
                                // call for that type sees the new path.
                                availableComponents[t].ChangeDefaultPath(path.AlternatePath);
                                Log.TraceMsg("Component modified in available components : {0} : {1}", path.ComponentName, path.AlternatePath);
                            }
                            catch (NotImplementedException)
                            {
                                Log.TraceMsg("Component not implemented to change alternate paths : {0}", path.ComponentName);
                                throw new NotImplementedException("Component not implemented to change alternate paths : " + path.ComponentName);
                            }
                        }
                    }
                    else
                    {
                        Log.TraceMsg("Component not present/already installed : {0} .No change was made to the default path", path.ComponentName);
                    }
                }
            }
        }

        /// <summary>
        /// UI notifications are best effort: their exceptions are logged and ignored. A failure in
        /// Initialize is logged and returns false without recording anything on the context, so
        /// callers must act on the return value; DoInstallation and DoRemove return Failed.
        /// </summary>
        private bool InitializeComponent(IInstallableComponent component, InstallationContext installContext)
        {
            Log.TraceMsg("About to initialize component '{0}'", component.Name);

            try
            {
                installContext.UI.ActionStarted();
            }
            catch (Exception ex)
            {
                Log.TraceErr("Error calling ActionStarted() in UI: " + ex);
            }

            try
            {
                component.Initialize(this);
            }
            catch (Exception ex)
            {
                Log.TraceErr("Failed to initialize component {0}. {1}", component.Name, ex.Message);
                return false;
            }

            try
            {
                installContext.UI.ActionFinished();
            }
            catch (Exception ex)
            {
                Log.TraceErr("Error calling ActionFinished() in UI: " + ex);
            }

            Log.TraceMsg("Successfully initialized component '{0}'", component.Name);

            return true;
        }

        /// <summary>
        /// Returns false on abort, media failure or install failure, each recorded on the context
        /// first. Returns true after a successful install or when nothing needed installing.
        /// Returns false when the reboot level has reached ImmediateReboot, which stops the install
        /// loop.
        /// </summary>
        private static bool InstallComponent(IInstallableComponent component, InstallationContext installContext)
        {
            MethodBase method = MethodBase.GetCurrentMethod();
            Log.TraceEntryExit("{0}: Entry, component name = '{1}'", method.Name, component.Name);

            // If the media is not there and cannot be found, abort
            if (!component.IsRedistributed && !component.AlreadyInstalled)
            {
                // A component that is neither on this media nor already installed is recorded as
                // aborted, not failed, so DoInstallation reports UserCanceled rather than Failed.
                ComponentInstallException exception = new ComponentInstallException(Properties.Resources.CannotInstallNotRedist, component.Name, "", 0, "Cannot install component because it is not redistributed on this media");
                installContext.RecordInstallAsAborted(exception);
                return false;
            }

            Log.TraceMsg("{0}: About to install component '{1}'", method.Name, component.Name);

            // Media is checked before every component install, and the user may be prompted. When
            // it is not found, the failure is recorded as a media failure.
            if (!CheckMedia.CheckAndPromptForMedia())
            {
                installContext.RecordInstallFailedMedia(new MetaInstallerException(Properties.Resources.CannotInstallMediaNotFound, "Media could not be located"));
                return false;
            }

            Log.TraceMsg("Media found, Continuing.");

            try
            {
                installContext.UI.ActionStarted();
            }
            catch (Exception ex)
            {
                Log.TraceErr("Error calling ActionStarted() in UI: " + ex);
            }

            try
            {
                // Already installed components, and components that cannot install on this
                // machine, are passed over without error and still count as done.
                if (!component.AlreadyInstalled && component.CanInstallOnThisMachine())
                {
                    component.Install(installContext);
                }
            }
            catch (Exception ex)
            {
                var retrySucceeded = false;
                // Only components whose Name contains "Telemetry" are retried; every other install
                // exception fails at once.
                if (component.Name.Contains("Telemetry"))
                {
                    #region HF Attempt install package one time more , if telemetry fails
                    // Up to two retries. count goes to 2 for the first retry and to 3 for the
                    // second, after which count <= 2 is false and the loop ends.
                    var count = 1;

                    Log.TraceMsg("Reattempting Telemetry");
                    do
                    {
                        try
                        {
                            ++count;
                            // Each retry first waits 300000 ms, five minutes, so two failed
                            // retries add ten minutes before the failure is recorded.
                            Thread.Sleep(300000);
                            // A component that reports itself installed by the time of a retry
                            // counts as success without another install.
                            if (!component.AlreadyInstalled)
                            {
                                component.Install(installContext);
                            }

                            retrySucceeded = true;
                        }
                        catch (Exception exp)
                        {
                            retrySucceeded = false;
                            ex = exp;
                        }

                    } while (!retrySucceeded && count <= 2);
                    #endregion
                }

                // The exception recorded is the one from the last attempt, because each failed
                // retry replaces ex.
                if (!retrySucceeded)
                {
                    Log.TraceErr("{0}: Failed to install component '{1}'. {2}", method.Name, component.Name, ex.Message);
                    installContext.RecordInstallFailure(ex);
                    Log.TraceEntryExit("{0}: Exit", method.Name);
                    return false;
                }
            }

            try
            {
                installContext.UI.ActionFinished();
            }
            catch (Exception ex)
            {
                Log.TraceErr("Error calling ActionFinished() in UI: " + ex);
            }

            Log.TraceMsg("{0}: Installed component '{1}'", method.Name, component.Name);

            // Progress advances by InstallCost on success, matching that part of the estimate set
            // in DoInstallation.
            installContext.UI.RecordComponentStepsDone(component.InstallCost);

            // A recorded ImmediateReboot or higher ends the install loop after this component,
            // even though the component itself succeeded.
            bool success = installContext.RebootLevel < RebootLevel.ImmediateReboot;
            Log.TraceEntryExit("{0}: Exit (return {1})", method.Name, success);
            return success;
        }

        /// <summary>
        /// Returns false only when Reconfigure throws, after recording the failure. A component
        /// with no installed version is logged and reported as success.
        /// </summary>
        private static bool ReconfigureComponent(IInstallableComponent component, InstallationContext installContext)
        {
            // If component is Re-configurable, go ahead and Reconfigure
            if (component.AVersionIsInstalled)
            {
                Log.TraceMsg("About to Re-configure component '{0}'", component.Name);

                try
                {
                    installContext.UI.ActionStarted();
                }
                catch (Exception ex)
                {
                    Log.TraceErr("Error calling ActionStarted() in UI: " + ex);
                }

                try
                {
                    component.Reconfigure(installContext);
                }
                catch (Exception ex)
                {
                    Log.TraceErr("Failed to Re-configure component '{0}'. {1}", component.Name, ex.Message);
                    installContext.RecordInstallFailure(ex);
                    return false;
                }

                try
                {
                    installContext.UI.ActionFinished();
                }
                catch (Exception ex)
                {
                    Log.TraceErr("Error calling ActionFinished() in UI: " + ex);
                }

                // Progress advances by ConfigureCost, matching the estimate DoReconfigure set.
                installContext.UI.RecordComponentStepsDone(component.ConfigureCost);

                Log.TraceMsg("Succesfully Re-configured component '{0}'", component.Name);
            }
            else
                Log.TraceMsg("Cannot Re-configure component '{0}' because it is not installed", component.Name);

            return true;
        }

        /// <summary>
        /// Components with a negative ConfigureCost are skipped and count as success. Returns false
        /// on media failure or configuration exceptions, true otherwise, including when an abort is
        /// recorded because the component is not installed.
        /// </summary>
        private static bool ConfigureComponent(IInstallableComponent component, InstallationContext installContext)
        {
            if (component.ConfigureCost >= 0)
            {
                if (component.AlreadyInstalled)
                {
                    Log.TraceMsg("About to configure component '{0}'", component.Name);

                    // Media is checked before each configuration, because configuring may read
                    // from the media.
                    if (!CheckMedia.CheckAndPromptForMedia())
                    {
                        installContext.RecordInstallFailedMedia(new MetaInstallerException(Properties.Resources.CannotInstallMediaNotFound, "Media could not be located"));
                        return false;
                    }

                    try
                    {
                        installContext.UI.ActionStarted();
                    }
                    catch (Exception ex)
                    {
                        Log.TraceErr("Error calling ActionStarted() in UI: " + ex);
                    }
                    try
                    {
                        component.Configure(installContext);
                    }
                    catch (Exception ex)
                    {
                        Log.TraceErr("Failed to configure component '{0}'. {1}", component.Name, ex.Message);

                        // Non fatal errors do not abort the user interface, continue
                        MetaInstallerException mie = (ex as MetaInstallerException);
                        // A MetaInstallerException whose Fatal is false is recorded as a non-fatal
                        // error for this component and gives a partial result; every other
                        // exception is recorded as a full failure.
                        if (mie != null)
                        {
                            if (!(mie.Fatal)) // Not fatal, continue on internal information exception
                            {
                                installContext.RecordInstallNonfatalError(component);
                                return false;
                            }
                        }

                        installContext.RecordInstallFailure(ex);
                        return false;
                    }

                    try
                    {
                        installContext.UI.ActionFinished();
                    }
                    catch (Exception ex)
                    {
                        Log.TraceErr("Error calling ActionFinished() in UI: " + ex);
                    }

                    installContext.UI.RecordComponentStepsDone(component.ConfigureCost);

                    Log.TraceMsg("Successfully configured component '{0}'", component.Name);
                }
                else
                {
                    // The formatted message uses the invariant culture and the component Name; the
                    // abort makes DoInstallation report UserCanceled unless a failure flag wins
                    // first.
                    string error = string.Format(CultureInfo.InvariantCulture, Properties.Resources.CannotConfigureNotInstalled, component.Name);
                    ComponentInstallException exception = new ComponentInstallException(error, component.Name, "", 0, "Cannot configure a component because it is not installed"); ;
                    installContext.RecordInstallAsAborted(exception);
                    Log.TraceErr(error, component.Name);
                }

                installContext.UI.RecordComponentStepsDone(component.ConfigureCost);
            }

            return true;
        }
        /// <summary>
        /// Returns false when Remove or Clean throws, after recording the failure, and when the
        /// reboot level has reached ImmediateReboot, which stops the removal loop. Prerequisites
        /// and components with no installed version are skipped but still count as progress.
        /// </summary>
        private static bool RemoveComponent(IInstallableComponent component, InstallationContext installContext)
        {
            Log.TraceEntryExit("Remove action requested on component '{0}'", component.Name);

            if (component.IsPrerequisite)
            {
                Log.TraceMsg("Component '{0} is a prerequisite, skipping.", component.Name);
            }
            else if (!component.AVersionIsInstalled)
            {
                Log.TraceMsg("Component '{0}' is not installed, skipping.", component.Name);
            }
            else
            {
                Log.TraceMsg("About to remove component '{0}'", component.Name);

                try
                {
                    if (component.AVersionIsInstalled)
                        installContext.UI.ActionStarted();
                }
                catch (Exception ex)
                {
                    Log.TraceErr("Error calling ActionStarted() in UI: " + ex);
                }

                try
                {
                    if (component.AVersionIsInstalled)
                        component.Remove(installContext);
                }
                catch (Exception ex)
                {
                    Log.TraceErr("Failed to remove component '{0}'. {1}", component.Name, ex.Message);
                    installContext.RecordInstallFailure(ex);
                    return false;
                }

                try
                {
                    installContext.UI.ActionFinished();
                }
                catch (Exception ex)
                {
                    Log.TraceErr("Error calling ActionFinished() in UI: " + ex);
                }

                Log.TraceMsg("Removed component '{0}'", component.Name);

                // Clean is skipped when the recorded level is ImmediateRebootBeforeConfigure,
                // leaving the component's leftovers in place until after that reboot.
                if (installContext.RebootLevel != RebootLevel.ImmediateRebootBeforeConfigure)
                {
                    try
                    {
                        component.Clean(installContext);
                    }
                    catch (Exception ex)
                    {
                        Log.TraceErr("Failed to clean component '{0}'. {1}", component.Name, ex.ToString());
                        installContext.RecordInstallFailure(ex);
                        return false;
                    }

                    Log.TraceMsg("Cleaned component '{0}'", component.Name);
                }
            }

            // Progress advances by InstallCost for skipped and removed components alike.
            installContext.UI.RecordComponentStepsDone(component.InstallCost);

            return installContext.RebootLevel < RebootLevel.ImmediateReboot;
        }

        /// <summary>
        /// Checks each incompatible product by upgrade code within its version range. Every match
        /// is logged and none stops the loop, so EventReason ends up naming the last match. The
        /// answer is cached in a static field for the rest of the process.
        /// </summary>
        public bool SearchForIncompatibleProducts()
        {
            // Later calls, even on other managers with other product lists, return the first
            // search's answer.
            if (foundIncompatibleProduct.HasValue)
            {
                return foundIncompatibleProduct.Value;
            }
            foundIncompatibleProduct = false;
            foreach (var product in this.incompatibleProducts)
            {
                if (Msi.IsUpgradeCodeInstalled(product.UpgradeCode, product.MinVersion, product.MaxVersion))
                {
                    // The upgrade code is formatted in braces and upper case for the property
                    // lookup. When no product name is found, the code's default string form is
                    // used.
                    var name = Msi.GetUpgradeCodeProperty(product.UpgradeCode.ToString("B").ToUpperInvariant(), Msi.ProductNameId);
                    if (String.IsNullOrEmpty(name))
                    {
                        name = product.UpgradeCode.ToString();
                    }
                    Log.TraceMsg("Found incompatible product: {0}", name);
                    // EventReason is overwritten for each match, so only the last incompatible
                    // product found is kept.
                    Log.EventReason = name;
                    foundIncompatibleProduct = true;
                }
            }
            return foundIncompatibleProduct.Value;
        }


    }    // endof class InstallationManager
} // endof namespace
