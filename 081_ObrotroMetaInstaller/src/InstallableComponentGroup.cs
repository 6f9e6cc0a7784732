using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Obrotro.MetaInstaller.Exceptions;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using System.Management;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// When InstallableComponent distinctConfigStrategy = eCustomStrategy, This delegate should return true if two 
    /// configurations aren't the same
    /// </summary>
    /// <param name="dependent"></param>
    /// <param name="antecedent"></param>
    /// <returns></returns>
    public delegate bool ConfigIsDistinct(IInstallableComponentGroup dependent, IInstallableComponentGroup antecedent);


    /// <summary>
    /// This class represents a set of one or more installable products that form a part or the whole of a complete solution.  
    /// For most products, this will usually be a set of one.  But sometimes, we bundle multiple products together for installation, 
    /// since there are no appreciable upgrade paths or product configuration or the products are too small to be installed independently. 
    /// 
    /// OVERRIDING THIS CLASS
    /// On initialization, each InstallableComponentGroup should populate the GetComponents property with the InstallableComponents 
    /// (see IInstallableComponentGroup.GetComponents) that make is up. 
    /// 
    /// Each subclass overrides CommandLineName to provide the name of the product as understood on the command line.
    /// 
    /// In most cases, the concrete InstallableComponentGroup-derived class can be instantiated directly and initialised using 
    /// the default constructor (which takes no arguments) or the constructor taking the InstallationManager object that is 
    /// managing the overall installation.
    /// 
    /// Each concrete InstallableComponentGroup-derived class should override PerformPreOperationInitialization.  This gets called 
    /// before any install or uninstall operations on the component takes place.  Overriding this routine lets the implementer
    /// determine the state of the installed product in more detail that might normally be necessary during a check for environmental
    /// requirements (preqrequisite checking).  It is in this function in particular that InstallableComponent implementers can for 
    /// example remove any temporary files relating the the component (previously downloaded during an environment check).
    /// </summary>
    public abstract class InstallableComponentGroup : IInstallableComponentGroup
    {
        #region Member Variables 

        /// <summary>
        /// the name of this collection
        /// </summary>
        private readonly string _name;

        /// <summary>
        /// The letter (hotkey) associate with this collection
        /// </summary>
        private readonly string _hotKey;

        /// <summary>
        /// The non-critical information associate with this collection
        /// </summary>
        private readonly string _description;

        /// <summary>
        /// Some more critical information about own collection
        /// </summary>
        private readonly string _information;

        /// <summary>
        /// A private list of all installable components in the collection
        /// </summary>
        private readonly List<IInstallableComponent> _components = new List<IInstallableComponent>();

        /// <summary>
        /// A private list of all non-critical components in the collection
        /// </summary>
        private readonly List<IInstallableComponent> _nonCriticalComponents = new List<IInstallableComponent>();
        

        /// <summary>
        /// Empty list of ports returned by default for both TCP and UDP ports.
        /// </summary>
        readonly List<String> noPorts = new List<String>();

        /// <summary>
        /// A reference to the external object that created our collection to 
        /// access user prefs and global options
        /// </summary>
        private readonly InstallationManager _manager;

        /// <summary>
        /// Minimum required total physical memory for this product (in MB)
        /// </summary>
        private int _totalPhysicalMemoryRequired;

        /// <summary>
        /// Cached result of the component compatibility check
        /// </summary>
        private bool? canInstallOnThisMachineCache;
        #endregion

        #region Member Properties 
        
        /// <summary>
        /// The name of this collection
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// The hotkey associated with this collection
        /// </summary>
        public string Hotkey
        {
            get { return _hotKey; }
        }

        /// <summary>
        /// Protected accessor for the InstallationManager providing descendant classes the ability
        /// to customize componensts based on start-up flags and user preferences
        /// </summary>
        protected InstallationManager Manager
        {
            get { return _manager; }
        }

        /// <summary>
        /// Access the list of all its installable components in the collection
        /// </summary>
        public IList<IInstallableComponent> Components
        {
            get { return _components; }
        }

        /// <summary>
        /// Access the list of non-critical components within the collection
        /// </summary>
        public IList<IInstallableComponent> NonCriticalComponents
        {
            get {return _nonCriticalComponents;}
        }

        /// <summary>
        /// Returns a description of the product
        /// </summary>
        public string Description
        {
            get { return _description; }
        }

        /// <summary>
        /// Information about the product
        /// </summary>
        public string Information
        {
            get { return _information; }
        }

        /// <summary>
        /// Return a value used to block install where RAM requirements for the product are not met
        /// </summary>
        public int TotalPhysicalMemoryRequired
        {
            get { return _totalPhysicalMemoryRequired; }
            set { _totalPhysicalMemoryRequired = value; }
        }


        #region implementation of IIstallableComponentGroup interface
        
        /// <summary>
        /// Implementation of IInstallableComponentGroup's CommandLinename members
        /// </summary>
        public abstract string CommandLineName { get; }

        /// <summary>
        /// If true, this component should be ignored when uninstalling.  Can be 
        /// overriden in specific inst
        /// </summary>
        public virtual bool IgnoreOnUninstall { get { return false; } }

        /// <summary>
        /// Indicates whether the product should never be upgraded 
        /// (the installed product remains as it is, but components that don't exist will still be installed)
        /// </summary>
        public virtual bool DoNotForceUpgrade
        {
            get { return false; }
        }

        /// <summary>
        /// Returns a list of all UDP ports that should be enabled for this component at install time
        /// </summary>
        public virtual IList<String> UdpPorts
        {
            // UdpPorts and TcpPorts return the same list instance by default. A caller that
            // changes it changes both results, for every call.
            get { return noPorts; }
        }

        /// <summary>
        /// Returns a list of all TCP ports that should be enabled for this component at install time
        /// </summary>
        public virtual IList<String> TcpPorts
        {
            get { return noPorts; }
        }

        /// <summary>
        /// Implementation of IInstallableComponentGroup's PrepareInstall
        /// </summary>
        public virtual void PrepareInstall()
        {
            // This does nothing unless an upgrade is running. Even then, only components not yet
            // installed get PrepareUpgrade.
            if (InstallationEnvironment.Upgrading)
            {
                foreach (IInstallableComponent component in Components)
                {
                    if (!component.AlreadyInstalled)
                    {
                        component.PrepareUpgrade();
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Custom upgrade path message to be displayed on the Upgrade Options page.  This exists outside
        /// the normal upgrade path infrastructure; if an InstallableComponentGroup has something custom
        /// it wants to say about upgrade, it should override this and display this text on the page
        /// </summary>
        public virtual string CustomUpgradeDescriptionText { get { return string.Empty; } }

        /// <summary>
        /// Indicates whether this collection can be installed on Server Core
        /// </summary>
        protected virtual bool CanBeInstalledOnServerCore { get { return false; } }

                
        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="InstallableComponentGroup"/> class.
        ///  Initializes a new instance of the <see cref="InstallableComponentGroup"/>, 
        /// identifiable by the string <see cref="_hotKey"/> on the command line.
        /// The <see cref="InitializeComponents"/> method is called for customized retrieval of the product
        /// details and information about the InstallableComponent instances that make it up
        /// </summary>
        /// <param name="name">The name from which the unique hotkey for the collection is abstracted</param>
        /// <param name="hotkey">The hotkey associated with this collection</param>
        /// <param name="description">The description of the collection</param>
        /// <param name="information">The information about the collection</param>
        /// <param name="manager">A reference to the external object that created our collection to
        /// access user prefs and global options</param>
        protected InstallableComponentGroup(string name, string hotkey, string description, string information, InstallationManager manager)
        {
            // These checks run before InitializeComponents is called from this constructor.
            // Because that is a virtual call made from the base constructor, an override runs
            // before the body of the derived constructor has run; only Name, Hotkey, Description,
            // Information and Manager are set by then.
            if (String.IsNullOrEmpty(name))
            {
                throw new MetaInstallerException("Component group cannot have a null or empty name", "NoComponentGroupName");
            }
            if (manager == null)
            {
                throw new MetaInstallerException("Component group cannot be instantiated with null reference to InstallationManager", "NoInstallationMananger");
            }

            //record the name and add it as an argument into the constructor
            _name = name;
            _hotKey = hotkey;
            _description = description;
            _information = information;

            //record the reference to the external InstallationManager
            _manager = manager;

            //this is overriden in descendant classes to perform some standard initialization steps 
            //(such as adding the products in a preferred order, recording critical vs non-critical)
            InitializeComponents();
        }

        /// <summary>
        /// Overloaded initializer which doesn't specify information for the collection
        /// </summary>
        /// <param name="name"></param>
        /// <param name="hotkey"></param>
        /// <param name="description"></param>
        /// <param name="manager"></param>
        protected InstallableComponentGroup(string name, string hotkey, string description, InstallationManager manager)
            : this(name, hotkey, description, "", manager)
        {

        }

        /// <summary>
        /// Overloaded initializer which doesn't specify a description or information for the collection
        /// </summary>
        /// <param name="name"></param>
        /// <param name="hotkey"></param>
        /// <param name="manager"></param>
        protected InstallableComponentGroup(string name, string hotkey, InstallationManager manager)
            : this(name, hotkey, string.Empty, string.Empty, manager)
        {
        }

        /// <summary>
        /// Overloaded initializer which doesn't specify a hotkey or information for the collection
        /// The name is significant because this initializer is used by the IInstallableComponentGroup.GetModules
        /// dynamic module loading system
        /// </summary>
        /// <param name="name"></param>
        /// <param name="manager"></param>
        protected InstallableComponentGroup(string name, InstallationManager manager)
            : this(name, name, "", "", manager)
        {
        }

        #endregion

        #region Member Methods

        /// <summary>
        /// Overridden in descendant classes to populate the components of this collection
        /// </summary>
        protected abstract void InitializeComponents();

        #region implementation of IInstallableComponentGroup interface
        
        /// <summary>
        /// Determines if the given InstallableComponentGroup (collection of install software pieces) can be installed on
        /// this machine by verifying that all InstallableComponents (software components) within can be installed
        /// on the current environment.  Components that are in the exclude list
        /// are not taken into account.
        /// 
        /// NOTE:  This function is subclassed in a few special cases
        /// (such as XenApp) where additional checks other than the 
        /// individual components' settings are performed.
        /// </summary>
        /// <returns>true if all installable components in the collection can be installed,
        /// otherwise false</returns>
        public virtual bool CanInstallOnThisMachine()
        {
            // The component check runs only on the first call and its result is cached for the
            // life of the object. Later changes to Components or to the exclude list are not
            // picked up here, but the Server Core test below is applied again on every call.
            if (canInstallOnThisMachineCache == null)
            {
                //assume we can install on this machine until proven otherwise
                canInstallOnThisMachineCache = true;
                // A component that fails its own check still counts as installable if it is in the
                // exclude list. The loop stops at the first component that fails and is not
                // excluded.
                foreach (IInstallableComponent component in Components)
                {
                    //check if the current component can be installed on this machine
                    //or whether the individual component is in the exclude list
                    if (component.CanInstallOnThisMachine() == false 
                        && !InstallationManager.IsComponentInExcludeList(component))
                    {
                        Log.TraceMsg("Component group {0} cannot be installed because component {1} reports it cannot be installed", Name, component.Name);
                        //if one component says no, we can't install
                        canInstallOnThisMachineCache = false;
                        break;
                    }
                }
            }
            // On Server Core, the cached result is combined with CanBeInstalledOnServerCore, which
            // is false unless a subclass overrides it.
            if (CoreUtilities.IsServerCoreAndFeatureSupported)
            {
                return canInstallOnThisMachineCache.Value && CanBeInstalledOnServerCore;
            }
            else
                return canInstallOnThisMachineCache.Value;
        }

        /// <summary>
        /// Performs a one-time exclusion of all install components in a collection
        /// that do NOT pass compatibility checks (but haven't been explicitly in the 
        /// exclude list)
        /// </summary>
        /// <returns>The number of components that actually were excluded by this call</returns>
        public virtual int ExcludeIncompatibleComponents()
        {
            int numExcludedComponents = 0;
            // This iterates over a copy because Components.Remove is called inside the loop.
            // Removing from a List while a foreach is running over that same list throws
            // InvalidOperationException.
            foreach (IInstallableComponent component in new List<IInstallableComponent>(Components))
            {
                //if the machine can't install the current component, 
                if (component.CanInstallOnThisMachine() == false)
                {
                    // Every incompatible component is removed and counted, including those already
                    // in the exclude list. The exclude list is only used to decide whether the
                    // name has to be added again.
                    Components.Remove(component);
                    numExcludedComponents++;
                    //but it actually isn't holed in our exclusion list, exclude it now so
                    //we don't have to do the compat check again
                    if (!InstallationManager.IsComponentInExcludeList(component))
                    {
                        InstallationEnvironment.UserPrefs.ExcludeComponentsList.Add(component.Name);
                    }
                }
            }
            return numExcludedComponents;
        }

        /// <summary>
        /// Called before any install or uninstall operations on the component takes place.
        /// This is where the detailed subclass of InstallableComponentGroup can perform the full 
        /// checks to ensure accurate component state (like Controller's connection settings)
        /// or perform any necessary setup to insert/remove alternate files for clean installation tasks
        /// (for upgrade or uninstall etc).
        /// </summary>
        public virtual void PerformPreOperationInitialization() 
        {            
        }
        /// <summary>
        /// Called before any install or uninstall operations on the component takes place.
        /// This is where the detailed subclass of InstallableComponentGroup can perform the full 
        /// checks to ensure accurate component state (like Controller's connection settings)
        /// or perform any necessary setup to insert/remove alternate files for clean installation tasks
        /// (for upgrade or uninstall etc).
        /// </summary>
        /// <param name="environmentPageCall">bool to determine if the Initialize is called on Environment page</param>
        public virtual void PerformPreOperationInitialization(bool environmentPageCall)
        {
        }

        /// <summary>
        /// Return true if at least one component in the group
        /// allows reconfiguration; currently this is only used to
        /// determine whether to break the StateMachineExecutor
        /// intelligently.
        /// If you actually add a configuration page to this product,
        /// be sure to set this to true!
        /// </summary>
        /// <returns></returns>
        public bool IsReconfigurable()
        {
            // Returns true as soon as one component is reconfigurable. An empty group returns
            // false.
            foreach (IInstallableComponent component in Components)
                if (component.IsReconfigurable())
                    return true;
            return false;
        }

        /// <summary>
        /// Reports on the current installation status of the given collection 
        /// which can be the state of the component as being:  partially installed,
        /// installed, or not installed, or an old product is installed (which can
        ///be upgraded)
        /// </summary>
        /// <returns>current installation status of the given collection</returns>
        public InstallState InstallationStatus()
        {
            // Dependencies are always followed in this form.
            return InstallationStatus(true);
        }
       
        /// <summary>
        /// Reports on the current installation status of the given collection 
        /// which can be the state of the component as being:  partially installed,
        /// installed, or not installed, or an old product is installed (which can
        ///be upgraded)
        /// </summary>
        /// <returns>
        /// current installation status of the given collection
        /// </returns>
        public InstallState InstallationStatus(bool checkForDependencies)
        {
            //dictionary to track which components have been visited so far
            Dictionary<InstallableComponent, InstallState> visitedComponents = new Dictionary<InstallableComponent, InstallState>();

            //list of components that need to be checked for state
            List<InstallableComponent> componentsToCheck = new List<InstallableComponent>();

            //we work our way down from most restrictive to least restrictive
            InstallState currentCollectionState = InstallState.Installed;

            //and also track if any component has returned state > not installed,
            //in order to figure out whether or not its "none" !
            bool atLeastOneComponentInstalled = false;

            //keep track of whether we're working with a set of shared components, the presence of which
            //doesn't tell us too much
            bool sharedComponentState = false;  

            // start at the components in the collection and check their dependencies in turn
            foreach (InstallableComponent component in Components)
                componentsToCheck.Add(component);

            //if all of the components in the collection think they're shared, flip the sharedComponentState so we
            //will count them even though they're shared and therefore don't imply much
            sharedComponentState = componentsToCheck.All(shared => shared.IsShared);

            //while we have components yet to check
            while (componentsToCheck.Count > 0)
            {
                //get component to check and remove it from the list
                InstallableComponent testedComponent = componentsToCheck[0];
                // Components are taken from the front and added at the back, so this is a
                // breadth-first walk. A component can be queued more than once; the visited check
                // below makes the repeats no-ops and stops dependency cycles from looping.
                componentsToCheck.RemoveAt(0);

                // The foreach above casts each element to InstallableComponent. Any other
                // IInstallableComponent implementation in Components throws InvalidCastException
                // there.
                InstallState testedComponentState;
                //check if this component is already checked, only then do the status checks
                //otherwise we can safely skip it
                if (visitedComponents.TryGetValue(testedComponent, out testedComponentState) == false)
                {

                    //get the state of this particular component
                    //if we need to test more tah any of one of the this component's dependencies, it must have more than
                    //just shared components
                    if (testedComponent.RequiredGroups.Count > 1)
                    {
                        // A component with more than one required group is treated as Installed
                        // without its own status being queried.
                        testedComponentState = InstallState.Installed;
                    }
                    else
                    {
                        testedComponentState = testedComponent.InstallationStatus(false);
                    }
                    //if we're currently installed as far as we know, and the component wasn't
                    //shared and didn't exist solely for technical reasons, record this fact
                    if (testedComponentState > InstallState.NotInstalled &&
                        !testedComponent.IsPrerequisite && (!testedComponent.IsShared ||
                        sharedComponentState))

                        atLeastOneComponentInstalled = true;

                    // Non-critical components that are not installed never downgrade the group to
                    // PartiallyInstalled.
                    bool componentIsKnownAsOptional = NonCriticalComponents.Contains(testedComponent);
                    //adjust the state of the local collection based on individual component statuses; 
                    //at a general level, local collection state can only get progressively less restrictive
                    switch (testedComponentState)
                    {
                        case InstallState.NotInstalled:
                            // A missing critical component moves Installed to PartiallyInstalled
                            // but never replaces OldVersionInstalled. In Reconfigure mode, a
                            // missing optional component is ignored.
                            if ((!componentIsKnownAsOptional) &&
                                (currentCollectionState != InstallState.OldVersionInstalled))
                                //if we're reconfiguring and the component is one of the optional ones,
                                //it doesn't count against partially installed, because we don't have to install it
                                if (InstallationEnvironment.InstallationMode != InstallMode.Reconfigure
                                    || !testedComponent.IsOptionalComponent)
                                     currentCollectionState = InstallState.PartiallyInstalled;
                            break;
                        case InstallState.OldVersionInstalled:
                            // OldVersionInstalled outranks Installed and PartiallyInstalled. Once
                            // set, no later component moves the state away from it.
                            if (currentCollectionState == InstallState.Installed ||
                                currentCollectionState == InstallState.PartiallyInstalled)
                                currentCollectionState = InstallState.OldVersionInstalled;
                            break;
                        // A component that is installed but still needs configuring makes the
                        // group PartiallyInstalled. This only happens while the group is still
                        // Installed, so it never overrides OldVersionInstalled.
                        case InstallState.Installed:
                            //if current group is installed, but this component also implies 
                            //reconfiguration, this group is partially installed
                            //NOTE:  This test MUST follow all the others, so that it will override
                            //InstallState.Installed and will be seen by commandcenter, at least
                            //if no further components exist to negate this.  
                            //Mostly for this reason, PrepareNonCriticalProductComponents() in commandCenter 
                            //will not loop through now, but instead break out at the first sign that the
                            //components are not installed.
                            if (testedComponent.NeedsConfiguring &&
                                (currentCollectionState == InstallState.Installed))
                                                           currentCollectionState = InstallState.PartiallyInstalled;
                            break;
                        default:
                            Log.TraceErr("Unexpected installation state {0} for component {1}", currentCollectionState, testedComponent.Name);
                            break;
                    }
                    //cache the component's state
                    visitedComponents[testedComponent] = testedComponentState;

                    //continue expanding our search depth over this component's dependencies -as long as we think
                    //we might need to downgrade current collection state  (if all components are installed, or contain
                    //only shared dependencies that widh checkForDependencies == false means they take on dependencies they don't really
                    //need, stop looking.  Mostly a perf hit, since we're already seaching requiredGroups above.  But the debug
                    //output gets confusing.
                    if (currentCollectionState != InstallState.NotInstalled && checkForDependencies)
                        //if we're not looking at a shared component whose dependencies we don't need to spend our time on
                        foreach (InstallableComponent dependentComponent in testedComponent.Dependencies)
                        {
                            // Inside the loop, currentCollectionState is only ever set to
                            // PartiallyInstalled or OldVersionInstalled, never to NotInstalled, so
                            // whether dependencies are followed depends only on
                            // checkForDependencies. Prerequisite dependencies are never walked.
                            // testedComponentState is reused here only as the out target; the
                            // tested component's state has already been cached.
                            if (visitedComponents.TryGetValue(dependentComponent, out testedComponentState) == false
                                && !dependentComponent.IsPrerequisite)
                            {
                                componentsToCheck.Add(dependentComponent);
                            }
                        }
                }
            }


            // If nothing countable is installed, the result is NotInstalled, whatever state the
            // loop reached. For example, two critical components both NotInstalled leave the loop
            // at PartiallyInstalled, and the result becomes NotInstalled here. An empty group also
            // ends here as NotInstalled.
            if (atLeastOneComponentInstalled==false)
            {
                currentCollectionState = InstallState.NotInstalled;
            }


            Log.TraceMsg("Component group {0} installation status is {1}", Name, currentCollectionState.ToString());

            return currentCollectionState;
        }

        /// <summary>
        /// This function continues to be used by Uninstall as a repalcement for Installationstatus, since the IS what we really 
        /// want anyway.
        /// Reports on the current REMOVAL status of the given collection 
        /// which can be the state of the component as being:  partially installed,
        /// installed, or not installed, or an old product is installed (which can
        ///be upgraded)
        /// </summary>
        /// <param name="excludedList"></param>
        /// <returns>
        /// current removal status of the given collection
        /// </returns>
        public InstallState RemovalStatus(List<IInstallableComponent> excludedList)
        {
            //dictionary to track which components have been visited so far
            Dictionary<InstallableComponent, InstallState> visitedComponents = new Dictionary<InstallableComponent, InstallState>();

            //list of components that need to be checked for state
            List<InstallableComponent> componentsToCheck = new List<InstallableComponent>();

            //we work our way down from most restrictive to least restrictive
            InstallState currentCollectionState = InstallState.Installed;

            //and also track if any component has returned state > not installed,
            //in order to figure out whether or not its "none" !
            bool atLeastOneComponentInstalled = false;

            // start at the components in the collection and check their dependencies in turn
            foreach (InstallableComponent component in Components)
                if (excludedList.Contains(component) == false)
                    componentsToCheck.Add(component);

            // If every component is excluded, or the group is empty, the result is NotInstalled
            // and no status is queried. excludedList must not be null; Contains is called on it
            // above.
            if (componentsToCheck.Count == 0) return InstallState.NotInstalled;

            //while we have components yet to check
            while (componentsToCheck.Count > 0)
            {
                //get component to check and remove it from the list
                InstallableComponent testedComponent = componentsToCheck[0];
                componentsToCheck.RemoveAt(0);

                InstallState testedComponentState;
                //check if this component is already checked, only then do the status checks
                //otherwise we can safely skip it
                if (visitedComponents.TryGetValue(testedComponent, out testedComponentState) == false)
                {

                    //get the state of this particular component
                    testedComponentState = testedComponent.InstallationStatus(false);

                    //if we're currently installed as far as we know, and the component
                    //didn't exist solely for technical reasons, record this fact
                    if (testedComponentState > InstallState.NotInstalled &&
                        !testedComponent.IsPrerequisite)
                        atLeastOneComponentInstalled = true;

                    //adjust the state of the local collection based on individual component statuses; 
                    //at a general level, local collection state can only get progressively less restrictive
                    switch (testedComponentState)
                    {
                        case InstallState.NotInstalled:
                            // For example, one installed and one missing component give
                            // PartiallyInstalled. If both are missing, this step also gives
                            // PartiallyInstalled, which the check after the loop turns into
                            // NotInstalled.
                            if (currentCollectionState != InstallState.OldVersionInstalled)
                                currentCollectionState = InstallState.PartiallyInstalled;
                            break;
                        case InstallState.OldVersionInstalled:
                            if (currentCollectionState == InstallState.Installed ||
                                currentCollectionState == InstallState.PartiallyInstalled)
                                currentCollectionState = InstallState.OldVersionInstalled;
                            break;
                        case InstallState.Installed:
                            break;
                        default:
                            Log.TraceErr("Unexpected installation state {0} for component {1}", currentCollectionState, testedComponent.Name);
                            break;
                    }
                    //cache the component's state
                    visitedComponents[testedComponent] = testedComponentState;

                    //continue expanding our search depth over this component's dependencies -as long as we think
                    //we might need to downgrade current collection state
                    if (currentCollectionState != InstallState.NotInstalled)
                        foreach (InstallableComponent dependentComponent in testedComponent.Dependencies)
                        {
                            // Excluded dependencies are skipped as well as excluded top-level
                            // components, so nothing in excludedList affects the result.
                            if (!dependentComponent.IsPrerequisite &&
                                !excludedList.Contains(dependentComponent) &&
                                visitedComponents.TryGetValue(dependentComponent, 
                                out testedComponentState) == false)
                            {
                                componentsToCheck.Add(dependentComponent);
                            }
                        }
                }
            }
            // Only non-prerequisite components set the flag. A group whose only installed parts
            // are prerequisites is reported as NotInstalled.
            if (atLeastOneComponentInstalled == false)
            {
                currentCollectionState = InstallState.NotInstalled;
            }


            Log.TraceMsg("Component group {0} installation status is {1}", Name, currentCollectionState.ToString());

            return currentCollectionState;

        }

        /// <summary>
        /// Returns any obvious environmental issue with any components of this InstallableComponentGroup object, that 
        /// would effect install, configuration, operation etc from completing successfully (i.e. incompatable OS, missing crucial pieces like
        /// the Controller at product install time for example).
        /// 
        /// NOTE:  "Soft" issues (such as insufficient RAM, no internet connectivity to download prerequisites) will not be shown
        /// from here.  For these cases, check the status of components individually, to determine whether you can proceed with
        /// install or not.
        /// 
        /// Further Note:  Because (soft) issued like "VC prerequisites not downloaded" are not reported here,
        /// this should only usually be called before any other initialization has happened -- for example, it's
        /// fine to make this call to track down compatability problems, but not fine to make it when one is trying
        /// to check pre-requisites and/or ready to install and optionally store the pre-requisites in the MetaInstaller
        /// cache for installation.  Make this call ONLY from the environment page until your OK to continue to the 
        /// InstallReady page, where all necessary initialization will happen in prepareInstall().
        /// </summary>
        /// <returns>The list of issues; empty by default</returns>
        public virtual IList<String> CheckForEnvironmentIssues()
        {
            // A new, empty list is returned on each call, so callers may add to it without
            // affecting other callers.
            List<String> issues = new List<String>();
            return issues;
        }

        #endregion

        /// <summary>
        /// Returns the name of this collection
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return Name;
        }

        #endregion
    }
}
