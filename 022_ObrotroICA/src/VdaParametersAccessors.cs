/*
 * Exposes agent state values as read-only typed properties built on PolicySettingsBase, along with
 * one shared static instance. Each property carries a PolicySetting attribute that names a
 * location (BasePath plus Path), a value name, the Activation phase and a default. Its getter
 * calls FindSetting with the property's own name, typed as the property's type, except the boolean
 * properties, which read an int. Callers either call Initialize once and then read Settings, or
 * build their own object through a public constructor, which fixes the session, locking or caching
 * before Init runs. The largest groups sit under State and a parallel PreviousState, with smaller
 * groups under State2, InstallData, PvdStatus and StackAgentInfo.
 */
using Obrotro.GroupPolicy.Accessors;
using System;
using System.Collections.Generic;

namespace Obrotro.ICA
{
    /// <summary>
    /// Only Initialize assigns the static Settings, so objects created through the public
    /// constructors are separate from it and never replace it. Until Initialize has run, Settings
    /// is null, and a read such as Settings.FarmId throws a NullReferenceException.
    /// </summary>
    public class VdaParametersAccessors : PolicySettingsBase
    {
        #region Settings Content

        /// <summary>
        /// Initialize the settings object.
        /// </summary>
        public static void Initialize()
        {
            // Passes preload as false, so the shared object's Caching keeps whatever value the
            // base class gives a new object, and settings are not pre-cached.
            Initialize(false);
        }

        /// <summary>
        /// Initialize the settings object.
        /// </summary>
        /// <param name="preload">Set to true to preload and cache all settings data</param>
        public static void Initialize(bool preload)
        {
            // Nothing in this class sets Settings back to null, so once it holds an object, every
            // later call throws here, whatever preload is.
            if (Settings != null)
                throw new InvalidOperationException("VdaParametersAccessors.Initialize called repeatedly");

            // Uses the private constructor because it skips Init, which lets Caching be changed
            // below before initialization. Settings is assigned before Init runs, so if Init
            // throws, Settings stays set and later Initialize calls fail at the guard above
            // instead of retrying.
            Settings = new VdaParametersAccessors();

            // Caching is changed only when preload is true, and only before Init, because Init is
            // the step that sees it. Setting it after Init would come too late for the pre-init
            // load.
            if (preload)
                Settings.Caching = CacheSetting.PreInit;

            // Init runs here for the shared object, and only once, because the guard above blocks
            // any second pass.
            Settings.Init();
        }

        /// <summary>
        /// Gets the settings object.
        /// </summary>
        public static VdaParametersAccessors Settings { get; private set; }
        #endregion Settings Content

        #region Constructors

        /// <summary>
        /// Constructor for specifying a different session.  Within object's
        /// lifetime this property may not be changed.
        /// </summary>
        /// <param name="sessionId">Session id</param>
        public VdaParametersAccessors(int sessionId)
        {
            // The session must be set before Init so that initialization works against the chosen
            // session rather than the default one.
            ExplicitSession = sessionId;
            Init();
        }

        /// <summary>
        /// Constructor for specifying a different session.  Within object's
        /// lifetime this property may not be changed.
        /// </summary>
        /// <param name="sessionKey">Session key</param>
        public VdaParametersAccessors(Guid sessionKey)
        {
            // Set before Init for the same reason as the session id: initialization has to see the
            // chosen key.
            ExplicitSessionKey = sessionKey;
            Init();
        }

        /// <summary>
        /// Constructor for specifying access mode and caching behaviour
        /// </summary>
        public VdaParametersAccessors(LockSetting locking, CacheSetting caching)
        {
            // Locking and Caching are both assigned before Init, so initialization runs with the
            // requested modes. The order of these two assignments does not matter here.
            Locking = locking;
            Caching = caching;
            Init();
        }

        /// <summary>
        /// Private constructor
        /// </summary>
        private VdaParametersAccessors() { }

        #endregion Constructors

        #region Settings

        /// <summary>
        /// Shows the pattern that every property in this region follows: BasePath and Path together
        /// give the location, Value is the value name there, and Default is declared beside it. The
        /// getter passes the property name, not Value, to FindSetting. For most State properties
        /// the two strings match, but for AgentInstallFolder and the Pvd properties they do not.
        /// </summary>
        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "State",
            Value = "BrokerVersion",
            Phase = Phase.Activation,
            Default = "")]
        public string BrokerVersion
        {
            // The type argument sets the returned type. A string property asks for string, so no
            // conversion happens in this class.
            get { return FindSetting<string>("BrokerVersion"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "State",
            Value = "DesktopCatalogId",
            Phase = Phase.Activation,
            Default = "")]
        public string DesktopCatalogId
        {
            // Like the other identifiers here, this one is returned as a raw string. Nothing in
            // this class checks its format.
            get { return FindSetting<string>("DesktopCatalogId"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "State",
            Value = "DesktopCatalogName",
            Phase = Phase.Activation,
            Default = "")]
        public string DesktopCatalogName
        {
            get { return FindSetting<string>("DesktopCatalogName"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "State",
            Value = "FarmId",
            Phase = Phase.Activation,
            Default = "")]
        public string FarmId
        {
            // The id and name pairs (farm, catalog, group) are read independently, so nothing here
            // keeps a name consistent with its id.
            get { return FindSetting<string>("FarmId"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "State",
            Value = "FarmName",
            Phase = Phase.Activation,
            Default = "")]
        public string FarmName
        {
            get { return FindSetting<string>("FarmName"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "State",
            Value = "DesktopGroupId",
            Phase = Phase.Activation,
            Default = "")]
        public string DesktopGroupId
        {
            get { return FindSetting<string>("DesktopGroupId"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "State",
            Value = "DesktopGroupName",
            Phase = Phase.Activation,
            Default = "")]
        public string DesktopGroupName
        {
            get { return FindSetting<string>("DesktopGroupName"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "State",
            Value = "DesktopKind",
            Phase = Phase.Activation,
            Default = "")]
        public string DesktopKind
        {
            // Read as a plain string with an empty default, unlike the enum-typed mode properties
            // further down.
            get { return FindSetting<string>("DesktopKind"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "State",
            Value = "HasValidLicense",
            Phase = Phase.Activation,
            Default = false)]
        public bool HasValidLicense
        {
            // The value is fetched as an int and turned into a bool by comparing it with zero. A
            // stored 1 gives true, 0 gives false, and any other non-zero number, such as -1 or 2,
            // also gives true.
            get { return FindSetting<int>("HasValidLicense") != 0; }
        }

        /// <summary>
        /// Read as an int with a declared default of 27000. No range check is made here, so any
        /// stored integer, including 0 or a negative, is returned as it is.
        /// </summary>
        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "State",
            Value = "LicenseServerPort",
            Phase = Phase.Activation,
            Default = 27000)]
        public int LicenseServerPort
        {
            // The same port default appears on PreviousLicenseServerPort, so the current and
            // previous values start out alike.
            get { return FindSetting<int>("LicenseServerPort"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "State",
            Value = "LicenseServerName",
            Phase = Phase.Activation,
            Default = "")]
        public string LicenseServerName
        {
            get { return FindSetting<string>("LicenseServerName"); }
        }

        /// <summary>
        /// Kept as an unparsed string, so callers must do any date parsing themselves. This class
        /// places no format on it.
        /// </summary>
        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "State",
            Value = "LicenseBurnInDate",
            Phase = Phase.Activation,
            Default = "")]
        public string LicenseBurnInDate
        {
            get { return FindSetting<string>("LicenseBurnInDate"); }
        }


        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "State",
            Value = "LicensingModel",
            Phase = Phase.Activation,
            Default = "")]
        public string LicensingModel
        {
            get { return FindSetting<string>("LicensingModel"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "State",
            Value = "ProductLicenseName",
            Phase = Phase.Activation,
            Default = "")]
        public string ProductLicenseName
        {
            get { return FindSetting<string>("ProductLicenseName"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "State",
            Value = "DesktopId",
            Phase = Phase.Activation,
            Default = "")]
        public string DesktopId
        {
            get { return FindSetting<string>("DesktopId"); }
        }

        /// <summary>
        /// Product edition applied to this machine
        /// </summary>
        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "State",
            Value = "ProductEdition",
            Phase = Phase.Activation,
            Default = "")]
        public string ProductEdition
        {
            get { return FindSetting<string>("ProductEdition"); }
        }

        /// <summary>
        /// The attribute is indented differently from its neighbours, but its arguments follow the
        /// same pattern. The default is the enum member NotRegistered.
        /// </summary>
        [PolicySetting(
          BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
          Path = "State",
          Value = "Registered",
          Phase = Phase.Activation,
          Default = RegisteredValues.NotRegistered)]
        public RegisteredValues Registered
        {
            // FindSetting is asked for the enum type directly. This class does no range check, so
            // an enum value without a named member is not filtered here.
            get { return FindSetting<RegisteredValues>("Registered"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "State",
            Value = "SiteDiscoveryMethod",
            Phase = Phase.Activation,
            Default = SiteDiscoveryValues.NotSet)]
        public SiteDiscoveryValues SiteDiscoveryMethod
        {
            // The default is SiteDiscoveryValues.NotSet, so callers can tell an unset method apart
            // from any named method.
            get { return FindSetting<SiteDiscoveryValues>("SiteDiscoveryMethod"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "State",
            Value = "RegisteredTime",
            Phase = Phase.Activation,
            Default = "")]
        public string RegisteredTime
        {
            // Kept as a string rather than a DateTime, so no time zone or format conversion
            // happens in this class.
            get { return FindSetting<string>("RegisteredTime"); }
        }

        /// <summary>
        /// The default is an empty string array, which C# allows as an attribute argument because a
        /// one-dimensional string array is a permitted attribute parameter type.
        /// </summary>
        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "State",
            Value = "DesktopTags",
            Phase = Phase.Activation,
            Default = new string[] { })]
        public IEnumerable<String> DesktopTags
        {
            // Callers receive an IEnumerable<String>, so they can enumerate the tags but get no
            // count or indexer from this type.
            get { return FindSetting<IEnumerable<String>>("DesktopTags"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "State",
            Value = "RegisteredDdcFqdn",
            Phase = Phase.Activation,
            Default = "")]
        public string RegisteredDdcFqdn
        {
            get { return FindSetting<string>("RegisteredDdcFqdn"); }
        }

        /// <summary>
        /// This value and IdentityLocation live under State2, not State, even though they share the
        /// same BasePath.
        /// </summary>
        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "State2",
            Value = "InHighAvailabilityMode",
            Phase = Phase.Activation,
            Default = false)]
        public bool InHighAvailabilityMode
        {
            // Uses the same non-zero test as HasValidLicense: a stored 0 gives false, and any
            // other integer gives true.
            get { return FindSetting<int>("InHighAvailabilityMode") != 0; }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "State2",
            Value = "IdentityLocation",
            Phase = Phase.Activation,
            Default = "")]
        public string IdentityLocation
        {
            get { return FindSetting<string>("IdentityLocation"); }
        }

        /// <summary>
        /// Here Path is InstallData and Value is Location, while the key passed to FindSetting is
        /// AgentInstallFolder. A change to the lookup name must follow the property name, not
        /// Value.
        /// </summary>
        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "InstallData",
            Value = "Location",
            Phase = Phase.Activation,
            Default = "")]
        public string AgentInstallFolder
        {
            get { return FindSetting<string>("AgentInstallFolder"); }
        }

        /// <summary>
        /// The BasePath is one level higher than elsewhere, and Path is VirtualDesktopAgent. Their
        /// join equals the other properties' BasePath, so this value sits directly at that level
        /// rather than under a child such as State.
        /// </summary>
        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro",
            Path = "VirtualDesktopAgent",
            Value = "RemoteFxEnable",
            Phase = Phase.Activation,
            Default = false)]
        public bool RemoteFxEnable
        {
            // Same int-to-bool conversion as the other flags: any non-zero stored value enables
            // it.
            get { return FindSetting<int>("RemoteFxEnable") != 0; }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "State",
            Value = "CbpVersion",
            Phase = Phase.Activation,
            Default = CbpVersionEnum.NotSet)]
        public CbpVersionEnum CbpVersion
        {
            // The default is CbpVersionEnum.NotSet. The previous-state counterpart below uses the
            // same default, so the two compare equal when neither is set.
            get { return FindSetting<CbpVersionEnum>("CbpVersion"); }
        }

        /// <summary>
        /// The property shares its type's name. Inside this class, BrokeredSessionMode.NotSet in
        /// the attribute still binds to the enum member through C#'s rule for a member whose name
        /// equals its type's name.
        /// </summary>
        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "State",
            Value = "BrokeredSessionMode",
            Phase = Phase.Activation,
            Default = BrokeredSessionMode.NotSet)]
        public BrokeredSessionMode BrokeredSessionMode
        {
            // The type argument BrokeredSessionMode names the enum, not this property, so
            // FindSetting returns an enum value.
            get { return FindSetting<BrokeredSessionMode>("BrokeredSessionMode"); }
        }

        /// <summary>
        /// Same naming as BrokeredSessionMode: the property and its enum type share a name, and the
        /// attribute's NotSet resolves to the enum member.
        /// </summary>
        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "State",
            Value = "AgentOperationalMode",
            Phase = Phase.Activation,
            Default = AgentOperationalMode.NotSet)]
        public AgentOperationalMode AgentOperationalMode
        {
            get { return FindSetting<AgentOperationalMode>("AgentOperationalMode"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "State",
            Value = "HypervisorConnectionName",
            Phase = Phase.Activation,
            Default = "")]
        public string HypervisorConnectionName
        {
            get { return FindSetting<string>("HypervisorConnectionName"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "State",
            Value = "HypervisorConnectionId",
            Phase = Phase.Activation,
            Default = "")]
        public string HypervisorConnectionId
        {
            get { return FindSetting<string>("HypervisorConnectionId"); }
        }

        /// <summary>
        /// Returned as a string, not an enum, so comparisons by callers are plain string
        /// comparisons.
        /// </summary>
        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "State",
            Value = "AssignmentType",
            Phase = Phase.Activation,
            Default = "")]
        public string AssignmentType
        {
            get { return FindSetting<string>("AssignmentType"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "State",
            Value = "ImageOutOfDate",
            Phase = Phase.Activation,
            Default = false)]
        public bool ImageOutOfDate
        {
            // A stored 0 gives false, and any other integer gives true.
            get { return FindSetting<int>("ImageOutOfDate") != 0; }
        }

        /// <summary>
        /// Starts the PreviousState group. It mirrors the State properties, with Previous added to
        /// both the property name and the value name. Registered, SiteDiscoveryMethod and
        /// AgentOperationalMode have no PreviousState property in this class.
        /// </summary>
        [PolicySetting(
         BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
         Path = "PreviousState",
         Value = "PreviousBrokerVersion",
         Phase = Phase.Activation,
         Default = "")]
        public string PreviousBrokerVersion
        {
            get { return FindSetting<string>("PreviousBrokerVersion"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "PreviousState",
            Value = "PreviousDesktopCatalogId",
            Phase = Phase.Activation,
            Default = "")]
        public string PreviousDesktopCatalogId
        {
            get { return FindSetting<string>("PreviousDesktopCatalogId"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "PreviousState",
            Value = "PreviousDesktopCatalogName",
            Phase = Phase.Activation,
            Default = "")]
        public string PreviousDesktopCatalogName
        {
            get { return FindSetting<string>("PreviousDesktopCatalogName"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "PreviousState",
            Value = "PreviousFarmId",
            Phase = Phase.Activation,
            Default = "")]
        public string PreviousFarmId
        {
            get { return FindSetting<string>("PreviousFarmId"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "PreviousState",
            Value = "PreviousFarmName",
            Phase = Phase.Activation,
            Default = "")]
        public string PreviousFarmName
        {
            get { return FindSetting<string>("PreviousFarmName"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "PreviousState",
            Value = "PreviousDesktopGroupId",
            Phase = Phase.Activation,
            Default = "")]
        public string PreviousDesktopGroupId
        {
            get { return FindSetting<string>("PreviousDesktopGroupId"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "PreviousState",
            Value = "PreviousDesktopGroupName",
            Phase = Phase.Activation,
            Default = "")]
        public string PreviousDesktopGroupName
        {
            get { return FindSetting<string>("PreviousDesktopGroupName"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "PreviousState",
            Value = "PreviousDesktopKind",
            Phase = Phase.Activation,
            Default = "")]
        public string PreviousDesktopKind
        {
            get { return FindSetting<string>("PreviousDesktopKind"); }
        }

        /// <summary>
        /// Declared with a false default like its State counterpart. The getter below reads an int.
        /// </summary>
        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "PreviousState",
            Value = "PreviousHasValidLicense",
            Phase = Phase.Activation,
            Default = false)]
        public bool PreviousHasValidLicense
        {
            // A stored 0 gives false, and any non-zero integer gives true, exactly as for
            // HasValidLicense.
            get { return FindSetting<int>("PreviousHasValidLicense") != 0; }
        }

        /// <summary>
        /// Uses the same 27000 default and the same lack of range checking as LicenseServerPort.
        /// </summary>
        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "PreviousState",
            Value = "PreviousLicenseServerPort",
            Phase = Phase.Activation,
            Default = 27000)]
        public int PreviousLicenseServerPort
        {
            get { return FindSetting<int>("PreviousLicenseServerPort"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "PreviousState",
            Value = "PreviousLicenseServerName",
            Phase = Phase.Activation,
            Default = "")]
        public string PreviousLicenseServerName
        {
            get { return FindSetting<string>("PreviousLicenseServerName"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "PreviousState",
            Value = "PreviousLicenseBurnInDate",
            Phase = Phase.Activation,
            Default = "")]
        public string PreviousLicenseBurnInDate
        {
            get { return FindSetting<string>("PreviousLicenseBurnInDate"); }
        }


        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "PreviousState",
            Value = "PreviousLicensingModel",
            Phase = Phase.Activation,
            Default = "")]
        public string PreviousLicensingModel
        {
            get { return FindSetting<string>("PreviousLicensingModel"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "PreviousState",
            Value = "PreviousProductLicenseName",
            Phase = Phase.Activation,
            Default = "")]
        public string PreviousProductLicenseName
        {
            get { return FindSetting<string>("PreviousProductLicenseName"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "PreviousState",
            Value = "PreviousDesktopId",
            Phase = Phase.Activation,
            Default = "")]
        public string PreviousDesktopId
        {
            get { return FindSetting<string>("PreviousDesktopId"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "PreviousState",
            Value = "PreviousProductEdition",
            Phase = Phase.Activation,
            Default = "")]
        public string PreviousProductEdition
        {
            get { return FindSetting<string>("PreviousProductEdition"); }
        }

        /// <summary>
        /// Shares the enum and the NotSet default with CbpVersion, so the current and previous
        /// values can be compared directly.
        /// </summary>
        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "PreviousState",
            Value = "PreviousCbpVersion",
            Phase = Phase.Activation,
            Default = CbpVersionEnum.NotSet)]
        public CbpVersionEnum PreviousCbpVersion
        {
            get { return FindSetting<CbpVersionEnum>("PreviousCbpVersion"); }
        }

        /// <summary>
        /// Uses the enum type BrokeredSessionMode, resolved through the same same-name rule as the
        /// State property of that name.
        /// </summary>
        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "PreviousState",
            Value = "PreviousBrokeredSessionMode",
            Phase = Phase.Activation,
            Default = BrokeredSessionMode.NotSet)]
        public BrokeredSessionMode PreviousBrokeredSessionMode
        {
            get { return FindSetting<BrokeredSessionMode>("PreviousBrokeredSessionMode"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "PreviousState",
            Value = "PreviousRegisteredTime",
            Phase = Phase.Activation,
            Default = "")]
        public string PreviousRegisteredTime
        {
            get { return FindSetting<string>("PreviousRegisteredTime"); }
        }

        /// <summary>
        /// Has the same empty-array default as DesktopTags and the same IEnumerable return type.
        /// </summary>
        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "PreviousState",
            Value = "PreviousDesktopTags",
            Phase = Phase.Activation,
            Default = new string[] { })]
        public IEnumerable<String> PreviousDesktopTags
        {
            get { return FindSetting<IEnumerable<String>>("PreviousDesktopTags"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "PreviousState",
            Value = "PreviousHypervisorConnectionName",
            Phase = Phase.Activation,
            Default = "")]
        public string PreviousHypervisorConnectionName
        {
            get { return FindSetting<string>("PreviousHypervisorConnectionName"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "PreviousState",
            Value = "PreviousHypervisorConnectionId",
            Phase = Phase.Activation,
            Default = "")]
        public string PreviousHypervisorConnectionId
        {
            get { return FindSetting<string>("PreviousHypervisorConnectionId"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "PreviousState",
            Value = "PreviousAssignmentType",
            Phase = Phase.Activation,
            Default = "")]
        public string PreviousAssignmentType
        {
            get { return FindSetting<string>("PreviousAssignmentType"); }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "PreviousState",
            Value = "PreviousImageOutOfDate",
            Phase = Phase.Activation,
            Default = false)]
        public bool PreviousImageOutOfDate
        {
            // A stored 0 gives false, and any non-zero integer gives true.
            get { return FindSetting<int>("PreviousImageOutOfDate") != 0; }
        }

        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "PreviousState",
            Value = "PreviousRegisteredDdcFqdn",
            Phase = Phase.Activation,
            Default = "")]
        public string PreviousRegisteredDdcFqdn
        {
            get { return FindSetting<string>("PreviousRegisteredDdcFqdn"); }
        }

        /// <summary>
        /// Path is PvdStatus and Value is Status, while FindSetting receives the property name
        /// PvdStatus. The default is Ready, not a NotSet member like the other enum settings. The
        /// property again shares its type's name.
        /// </summary>
        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "PvdStatus",
            Value = "Status",
            Phase = Phase.Activation,
            Default = PvdStatus.Ready)]
        public PvdStatus PvdStatus
        {
            get { return FindSetting<PvdStatus>("PvdStatus"); }
        }

        /// <summary>
        /// Value is PercentDone, but the lookup key is PvdPercentDone. The int is returned as it
        /// is, with no clamping to the 0 to 100 range in this class.
        /// </summary>
        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "PvdStatus",
            Value = "PercentDone",
            Phase = Phase.Activation,
            Default = 0)]
        public Int32 PvdPercentDone
        {
            get { return FindSetting<Int32>("PvdPercentDone"); }
        }

        /// <summary>
        /// Value is ErrorText, but the lookup key is PvdErrorText. The default is the empty string.
        /// </summary>
        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "PvdStatus",
            Value = "ErrorText",
            Phase = Phase.Activation,
            Default = "")]
        public String PvdErrorText
        {
            get { return FindSetting<String>("PvdErrorText"); }
        }

        /// <summary>
        /// Value is EstimatedTime, but the lookup key is PvdEstimatedTimeToCompletion. The raw int
        /// is returned with no unit conversion here.
        /// </summary>
        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "PvdStatus",
            Value = "EstimatedTime",
            Phase = Phase.Activation,
            Default = 0)]
        public Int32 PvdEstimatedTimeToCompletion
        {
            get { return FindSetting<Int32>("PvdEstimatedTimeToCompletion"); }
        }

        /// <summary>
        /// Reads from a different BasePath than BrokeredSessionMode but returns the same enum type.
        /// The two properties are fetched separately and can hold different values.
        /// </summary>
        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\StackAgentInfo",
            Path = "StackInfo",
            Value = "SessionMode",
            Phase = Phase.Activation,
            Default = BrokeredSessionMode.NotSet)]
        public BrokeredSessionMode SessionMode
        {
            get { return FindSetting<BrokeredSessionMode>("SessionMode"); }
        }

        /// <summary>
        /// Under StackAgentInfo with Path StackInfo. The default is 0, and the int is returned
        /// without interpretation.
        /// </summary>
        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\StackAgentInfo",
            Path = "StackInfo",
            Value = "MaxCredSecAlg",
            Phase = Phase.Activation,
            Default = 0)]
        public int MaxCredSecAlg
        {
            get { return FindSetting<int>("MaxCredSecAlg"); }
        }

        /// <summary>
        /// Unlike MaxCredSecAlg, this uses Path AgentInfo instead of StackInfo under the same
        /// BasePath. Nothing here compares the two values.
        /// </summary>
        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\StackAgentInfo",
            Path = "AgentInfo",
            Value = "NegCredSecAlg",
            Phase = Phase.Activation,
            Default = 0)]
        public int NegCredSecAlg
        {
            get { return FindSetting<int>("NegCredSecAlg"); }
        }

        /// <summary>
        /// Has an empty-array default like DesktopTags. The defined and enabled feature lists are
        /// read separately.
        /// </summary>
        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "State",
            Value = "DefinedFeatures",
            Phase = Phase.Activation,
            Default = new string[] { })]
        public IEnumerable<string> DefinedFeatures
        {
            get { return FindSetting<IEnumerable<string>>("DefinedFeatures"); }
        }

        /// <summary>
        /// This class does not check that every enabled feature also appears in DefinedFeatures.
        /// </summary>
        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "State",
            Value = "EnabledFeatures",
            Phase = Phase.Activation,
            Default = new string[] { })]
        public IEnumerable<string> EnabledFeatures
        {
            get { return FindSetting<IEnumerable<string>>("EnabledFeatures"); }
        }

        /// <summary>
        /// The PreviousState counterpart of DefinedFeatures, with the same empty-array default.
        /// </summary>
        [PolicySetting(
         BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
         Path = "PreviousState",
         Value = "PreviousDefinedFeatures",
         Phase = Phase.Activation,
         Default = new string[] { })]
        public IEnumerable<string> PreviousDefinedFeatures
        {
            get { return FindSetting<IEnumerable<string>>("PreviousDefinedFeatures"); }
        }

        /// <summary>
        /// The PreviousState counterpart of EnabledFeatures. As with the current lists, no
        /// consistency with PreviousDefinedFeatures is enforced here.
        /// </summary>
        [PolicySetting(
            BasePath = "SOFTWARE\\Obrotro\\VirtualDesktopAgent",
            Path = "PreviousState",
            Value = "PreviousEnabledFeatures",
            Phase = Phase.Activation,
            Default = new string[] { })]
        public IEnumerable<string> PreviousEnabledFeatures
        {
            get { return FindSetting<IEnumerable<string>>("PreviousEnabledFeatures"); }
        }
        #endregion Settings
    }
}
