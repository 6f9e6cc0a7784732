using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Obrotro.MetaInstaller.Exceptions;
using System.ServiceProcess;

namespace Obrotro.MetaInstaller {
    public abstract class InstallableComponent : IInstallableComponent, IDisposable {

        public event EventHandler<EventArgs> ProgressChanged;

        /// <summary>
        /// Null means not yet computed; once set, the answer is kept for the life of the object.
        /// </summary>
        bool? canInstallOnThisMachineCache                                                      = null;
        private List<IInstallableComponent> dependencies                                        = new List<IInstallableComponent>();
        private List<Type> requiredGroups                                                       = new List<Type>();
        private int progress                                                                    = 0;

        /// <summary>
        /// Returns the installation manager object, usefull for accesing config data and registry information
        /// </summary>
        protected InstallationManager Manager { get; private set; }
        public IList<IInstallableComponent> Dependencies                                        { get { return dependencies; }    }
        public IList<Type> RequiredGroups                                                       { get { return requiredGroups; }  }

        public abstract string Name                                                             { get; }
        public abstract bool AlreadyInstalled                                                   { get; }
        public abstract bool AVersionIsInstalled                                                { get; }
        public abstract double InstallCost                                                      { get; }
        public abstract double ConfigureCost                                                    { get; }
        public abstract double UninstallCost                                                    { get; }

        /// <summary>
        /// Overridden in derived classes to create a list of installable components that this component depends on
        /// </summary>
        protected abstract void InitializeDependencies();
        
        /// <summary>
        /// Remove should remove the component from the system.
        /// Remove now takes a context object which will help with uninstallation builds
        /// </summary>
        /// <param name="context"></param>
        public abstract void Remove(InstallationContext context);

        /// <summary>
        /// Assumes the manager holds a MetaInstallerComponent; otherwise the cast gives null and
        /// reading the path throws.
        /// </summary>
        string NeedsConfiguringRegistryPath { get { return ((Manager.GetComponent(typeof(MetaInstallerComponent)) as MetaInstallerComponent).ProductRegistryKeyPath + @"\NeedsConfiguring"); } }
        string NeedsUpgradingRegistryPath { get { return ((Manager.GetComponent(typeof(MetaInstallerComponent)) as MetaInstallerComponent).ProductRegistryKeyPath + @"\NeedsUpgrading"); } }

        public int Progress {
            get { return progress; }
            set {
                // The event fires only on a real change, so setting the same value again raises
                // nothing.
                if (progress != value) {
                    progress = value;
                    UpdateProgress();
                }
            }
        }

        protected virtual bool IsSupportedOnThisMachine {
            get {
                return !CoreUtilities.IsServerCoreAndFeatureSupported;
            }
        }

        void UpdateProgress() {
            // The handler is read twice here, so a subscriber removed between the check and the
            // call could leave it null.
            if (ProgressChanged != null) {
                ProgressChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Returns true an upgrade is available (AVersionIsInstalled == true, AlreadyInstalled == false)
        /// </summary>
        public bool UpgradeIsAvailable                                                          { get { return AVersionIsInstalled && !AlreadyInstalled; } }

        public virtual String Information                                                       { get { return string.Empty; } }

        public virtual bool IsPrerequisite                                                      { get { return false; }}

        public virtual bool IsShared                                                            { get { return false; } }

        public virtual bool IsRedistributed                                                     { get { return true; } }

        public virtual bool IsDownload                                                          { get { return false; } }

        public virtual bool IsOptionalComponent                                                 { get { return false; } }

        public virtual bool PerformsRemoval                                                     { get { return false; } }

        /// <summary>
        /// Called to determine if the component needs to call Configure() during a Repair.
        /// </summary>
        /// <returns>True if component needs repair, false otherwise</returns>
        public virtual bool NeedsConfiguring {
            get {
                try {
                    // Flag is a DWORD of 1 named after the component; any error, including a
                    // missing manager component, reads as false.
                    return RegistryUtilities.CheckRegValue(NeedsConfiguringRegistryPath, this.Name, 1);
                }
                catch (Exception) {
                    return false;
                }
            }
            protected set {
                try {
                    // Setting true writes the flag and setting false deletes it; write failures
                    // are swallowed, so the flag may not change.
                    if (value)
                        RegistryUtilities.SetRegValue(NeedsConfiguringRegistryPath, this.Name, 1, RegistryValueKind.DWord);
                    else
                        RegistryUtilities.DeleteRegValue(NeedsConfiguringRegistryPath, this.Name);  // needs to run as Administrator because the NeedsConfiguringRegistryPath under HKLM
                }
                catch (Exception) {
                    // ignore the exception otherwise it causes many repair test cases fail
                }
            }
        }


        /// <summary>
        /// Called to determine if the component needs to call Configure() during an Upgrade
        /// </summary>
        /// <returns>True if component needs upgrade, false otherwise</returns>
        public virtual bool NeedsUpgrading {
            get {
                try {
                    return RegistryUtilities.CheckRegValue(NeedsUpgradingRegistryPath, this.Name, 1);
                }
                catch (Exception) {
                    return false;
                }
            }
            protected set {
                try {
                    if (value)
                        RegistryUtilities.SetRegValue(NeedsUpgradingRegistryPath, this.Name, 1, RegistryValueKind.DWord);
                    else
                        RegistryUtilities.DeleteRegValue(NeedsUpgradingRegistryPath, this.Name); // needs to run as Administrator because the NeedsUpgradingRegistryPath under HKLM
                }
                catch (Exception) {
                    // ignore the exception otherwise it causes many repair test cases fail
                }
            }
        }

        public IList<IInstallableComponent> AllDependencies {
            get {
                // Walks the tree depth first; a shared dependency reached by two paths appears
                // once per path, and a cycle would recurse without end.
                List<IInstallableComponent> list = new List<IInstallableComponent>();
                foreach (IInstallableComponent dep in this.Dependencies) {
                    list.Add(dep);
                    list.AddRange(dep.AllDependencies);
                }

                return list;
            }
        }

        protected InstallableComponent(InstallationManager manager) {
            try {
                if (manager == null)
                    throw new MetaInstallerException("Cannot initialize component with null manager", "NoInstallationMananger");

                this.Manager = manager;
                // Runs from the base constructor, so a derived override sees its own fields before
                // the derived constructor body has set them.
                this.InitializeDependencies();

                Log.TraceMsg("Component '{0}' and dependencies instantiated.", this.Name);
            }
            catch (Exception e) {
                Log.TraceErr("Exception thrown during instantiation: {0}", e.Message);
                throw;
            }
        }

        /// <summary>
        /// This method will take dependencies into account and check if the state is OldVersionInstalled or PartiallyInstalled in which case it will use the state from the dependency.
        /// otherwise the above value will be what tests if a component is installed or not.
        /// </summary>
        /// <param name="takeDependenciesIntoAccount"></param>
        /// <returns></returns>
        public InstallState InstallationStatus(bool takeDependenciesIntoAccount) {
            if (!CanInstallOnThisMachine()) {
                return InstallState.NotInstalled;
            }

            if (!AVersionIsInstalled) {
                //We dont have one version of the component, we definitly cant continue.
                return InstallState.NotInstalled;
            }

            // In first-install mode an older version counts as its own state, ahead of any
            // dependency check.
            if (InstallationEnvironment.InstallationMode == InstallMode.Install && !AlreadyInstalled) {
                //We have a different version installed so this should be run in upgrade mode ....
                return InstallState.OldVersionInstalled;
            }

            if (takeDependenciesIntoAccount) {
                //Check the state of all dependencies that are not prerequisites if the user doesnt want prereqs installed.
                foreach (IInstallableComponent c in this.dependencies) {
                    // When the user chose no prerequisites, prerequisite dependencies are skipped
                    // and cannot make this component partly installed.
                    if (!InstallationEnvironment.UserPrefs.NoPrerequisites || !c.IsPrerequisite) {
                        InstallState state = c.InstallationStatus(takeDependenciesIntoAccount);
                        // Any dependency not installed or out of date makes this component count
                        // as partly installed; the first one found decides.
                        if ((state == InstallState.NotInstalled) || (state == InstallState.OldVersionInstalled)) {
                            return InstallState.PartiallyInstalled;
                        }
                    }
                }
            }

            return InstallState.Installed;
        }

        public virtual void PrepareUpgrade() {
        }

        /// <summary>
        /// Returns whether or not this component should check for incompatible products.
        /// </summary>
        protected virtual bool ShouldCheckForIncompatibleProducts  { get { return true; } }

        /// <summary>
        /// Determines if this component can be installed on this machine
        /// Includes default behavior for most common installations (checks for incompatible products)
        /// </summary>
        /// <returns></returns>
        public virtual bool CanInstallOnThisMachine() {
            if (canInstallOnThisMachineCache == null) {
                // Is this component considered incompatible?
                if (ShouldCheckForIncompatibleProducts && !IsPrerequisite && Manager.SearchForIncompatibleProducts()) {
                    Log.TraceMsg("Component {0} cannot be installed due to incompatible products found", this.Name);
                    canInstallOnThisMachineCache = false;
                }
                else {
                    // Forward call to dependencies
                    foreach (IInstallableComponent dependency in this.Dependencies) {
                        // Any dependency that cannot install blocks this one, and the result is
                        // cached too.
                        if (!dependency.CanInstallOnThisMachine()) {
                            canInstallOnThisMachineCache = false;
                            break;
                        }
                    }

                    if (canInstallOnThisMachineCache == null) {
                        canInstallOnThisMachineCache = true;
                    }
                }
            }

            return canInstallOnThisMachineCache.Value;
        }

        public virtual bool IsReconfigurable() {
            return false;
        }

        public virtual void Install(InstallationContext context) {
            // Marks the component so a later Configure or Repair knows configuration is still
            // pending.
            this.NeedsConfiguring = true;
        }

        public virtual void Configure(InstallationContext context) {
            // Clears both flags, since one configure run covers both a pending install and a
            // pending upgrade.
            this.NeedsConfiguring = false;
            this.NeedsUpgrading = false;
        }

        public virtual void Reconfigure(InstallationContext context) {
            this.Configure(context);
        }

        public virtual void Clean(InstallationContext context) {
        }



        public virtual void Initialize(InstallationManager manager) {
            Log.TraceEntryExit("InstallableComponent.Initialize() '{0}'", this.Name);

            // Clearing first keeps repeated initialization from doubling the list.
            this.dependencies.Clear();
            this.InitializeDependencies();
        }

        public virtual void ChangeDefaultPath(string alternatePath) {
            throw new NotImplementedException();
        }

        public virtual IList<string> GetModulesToVerifyComponentNotInUse() {
            return null;
        }

        public virtual string FailureReason(int errorCode) {
            return null;
        }

        public virtual void Dispose() {
            GC.SuppressFinalize(this);
        }

        public override string ToString() {
            return this.Name;
        }
    }
}
