using System;
using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.GroupPolicy.GpfxObjects
{
    /// <summary>
    /// This class is the object that is published via the OOM access mode
    /// </summary>
    public class UserExperienceAccessors : PolicySettingsBase
    {
        /// <summary>
        ///  Gets the static instance of this settings class
        /// </summary>
        public static UserExperienceAccessors Settings { get; private set; }

        /// <summary>
        /// Static initializer for this settings class.  This does not actually retrieve the settings
        /// from the underlying Group Policy system, but puts enough infrastructure in place that
        /// subsequent use of the static instance of this class will return settings.
        /// This is required to be called before any OOM is performed on this group policy settings
        /// class.
        /// </summary>
        public static void Initialize()
        {
            // Equivalent to Initialize(false): loading is left to the first property read.
            Initialize(false);
        }

        /// <summary>
        /// Static initializer for this settings class.  This does not actually retrieve the settings
        /// from the underlying Group Policy system, but puts enough infrastructure in place that
        /// subsequent use of the static instance of this class will return settings.
        /// This is required to be called before any OOM is performed on this group policy settings
        /// class.
        /// This initialization causes the system to immediately load all policy settings, as if
        /// the first call to any policy setting had been done before this static class is over.
        /// This is only needed when the policy settings class is used in multiple threads,
        /// and avoids a theoretical (but not currently encountered) deadlock risk.
        /// If this method is called, the Node and Variable class instances will share the policy
        /// setting data, and should internally keep themselves consistent.
        /// </summary>
        /// <param name="preload">A flag indicating whether the system should attempt to load data as part of the static initialization</param>
        public static void Initialize(bool preload)
        {
            // A second call throws rather than replacing the published instance, so every holder
            // of Settings keeps seeing the same object; the check and the assignment are not
            // atomic, so concurrent first calls are not guarded here.
            if (Settings != null) throw new InvalidOperationException("UserExperienceAccessors.Initialize called repeatedly");
            // Settings is assigned before Init runs, so code reached from Init that reads the
            // static instance finds this object rather than null.
            Settings = new UserExperienceAccessors();
            // Caching must be set before Init, because Init is the step that consults it; setting
            // Force afterwards would not cause the early load.
            if (preload)
            {
                // Jump through contortions to force a load now...
                Settings.Caching = CacheSetting.Force;
            }
            // This triggers full loading of everything...
            Settings.Init();
        }

        /// <summary>
        /// Constructor for this settings class.  This constructor is used when loading settings
        /// in a different session of a Terminal Server.  It provides a mechanism for using Group Policy
        /// setting classes in a multi-session integrated configuration.
        /// </summary>
        /// <param name="sessionId">The numeric ID of the session where settings are to be loaded.</param>
        public UserExperienceAccessors(int sessionId)
        {
            // The session must be recorded before Init so that Init resolves settings for that
            // session and not the caller's own.
            ExplicitSession = sessionId;
            Init();
        }

        /// <summary>
        /// Constructor for this settings class.  This constructor is used when loading settings
        /// in a different session of a Terminal Server.  It provides a mechanism for using Group Policy
        /// setting classes in a multi-session integrated configuration.
        /// </summary>
        /// <param name="sessionKey">The GUID session key for the session where settings are to be loaded.</param>
        public UserExperienceAccessors(Guid sessionKey)
        {
            // As with the numeric session ID, the key has to be in place before Init runs.
            ExplicitSessionKey = sessionKey;
            Init();
        }

        /// <summary>
        /// Constructor for this settings class.  This constructor is used when the GpAccessors
        /// DLL is to completely and tightly manage the loaded policy settings.
        /// </summary>
        /// <param name="locking">How policy settings classes should be able to respond to locked values</param>
        /// <param name="caching">How policy settings should be cached.</param>
        public UserExperienceAccessors(LockSetting locking, CacheSetting caching)
        {
            // Locking and caching are both assigned before Init so that the loaded settings follow
            // the chosen modes from the start.
            Locking = locking;
            Caching = caching;
            Init();
        }

        /// <summary>
        /// Constructor for this settings class.  This constructor is private; it is used by the
        /// static initializer and prevents a default C#-generated public constructor for this class.
        /// </summary>
        private UserExperienceAccessors() { }
        
#region Settings Properties

        /// <summary>
        /// Allow wallpaper if this is a server OS
        /// </summary>
        [PolicySetting(Phase = Phase.ImportExport, Path = "UXPolicies", Value = "AllowDesktopWallPaper", Default = true)]
        public bool AllowWallPaper
        {
            get 
            { 
                // The key passed here is the property name, while the attribute names the stored
                // value AllowDesktopWallPaper; the lookup depends on FindSetting matching by the
                // property name, so renaming this property means changing this string too. Any
                // nonzero stored value reads as true, so 1 and 2 both mean allowed.
                return FindSetting<int>("AllowWallPaper") != 0; 
            }
        }

        /// <summary>
        /// Allow menu animation if this is a server OS
        /// </summary>
        [PolicySetting(Phase = Phase.ImportExport, Path = "UXPolicies", Value = "AllowMenuAnimation", Default = true)]
        public bool AllowMenuAnimation
        {
            get
            {
                return FindSetting<int>("AllowMenuAnimation") != 0;
            }
        }

        /// <summary>
        /// ViewWindowContentsWhileDragging?
        /// </summary>
        [PolicySetting(Phase = Phase.ImportExport, Path = "UXPolicies", Value = "ViewWindowContentsWhileDragging", Default = true)]
        public bool ViewWindowContentsWhileDragging
        {
            get
            {
                return FindSetting<int>("ViewWindowContentsWhileDragging") != 0;
            }
        }

        /// <summary>
        /// Gets whether Aero Redirection is enabled
        /// </summary>
        [PolicySetting(Phase = Phase.ImportExport, Path = "Vd3d", Value = "Vd3dEnabled", Default = false)]
        public bool AeroRedirection
        {
            get
            {
                // The key AeroRedirection differs from the stored value name Vd3dEnabled and from
                // the Vd3d path, so the string has to follow the property name, not the attribute.
                return FindSetting<int>("AeroRedirection") != 0;
            }
        }

        /// <summary>
        /// Gets graphics quality.
        /// </summary>
        [PolicySetting(Phase = Phase.ImportExport, Path = "Vd3d", Value = "GraphicsQuality", Default = GraphicsQualityEnum.Medium)]
        public GraphicsQualityEnum GraphicsQuality
        {
            get
            {
                // The value is returned as the enum type, with no range check; a stored number
                // outside 0 to 3 comes back as an unnamed GraphicsQualityEnum value.
                return FindSetting<GraphicsQualityEnum>("GraphicsQuality");
            }
        }
        #region UI group

        /// <summary>
        /// Gets Server FTA
        /// </summary>
        [PolicySetting(Phase = Phase.ImportExport, Path = "UXPolicies", Value = "AllowServerFTA", Default = false)]
        public bool AllowServerFTA
        {
            get
            {
                return FindSetting<int>("AllowServerFTA") != 0;
            }
        }

        /// <summary>
        /// Gets use local time of client.
        /// </summary>
        [PolicySetting(Phase = Phase.ImportExport, Path = "UXPolicies", Value = "UseLocalTimeOfClient", Default = UseLocalTimeofClientEnum.useServerTimeZone)]
        public UseLocalTimeofClientEnum UseLocalTimeOfClient
        {
            get
            {
                // No range check is made; a stored value other than 0 or 1 gives an unnamed
                // UseLocalTimeofClientEnum value.
                return FindSetting<UseLocalTimeofClientEnum>("UseLocalTimeOfClient");
            }
        }

        /// <summary>
        /// Gets restore server time.
        /// </summary>
        [PolicySetting(Phase = Phase.ImportExport, Path = "UXPolicies", Value = "RestoreServerTime", Default = true)]
        public bool RestoreServerTime
        {
            get
            {
                return FindSetting<int>("RestoreServerTime") != 0;
            }
        }

        /// <summary>
        /// Gets whether local time estimation is allowed.
        /// </summary>
        [PolicySetting(Phase = Phase.ImportExport, Path = "UXPolicies", Value = "AllowLocalTimeEstimation", Default = true)]
        public bool AllowLocalTimeEstimation
        {
            get
            {
                return FindSetting<int>("AllowLocalTimeEstimation") != 0;
            }
        }

        /// <summary>
        /// Gets whether Special Folder Redirection is allowed.
        /// </summary>
        [PolicySetting(Phase = Phase.ImportExport, Path = "UXPolicies", Value = "AllowSpecialFolderRedirection", Default = true)]
        public bool AllowSpecialFolderRedirection
        {
            get
            {
                return FindSetting<int>("AllowSpecialFolderRedirection") != 0;
            }
        }

        /// <summary>
        /// Gets whether Location Services is allowed.
        /// </summary>
        [PolicySetting(Phase = Phase.ImportExport, Path = "UXPolicies", Value = "AllowLocationServices", Default = false)]
        public bool AllowLocationServices
        {
            get
            {
                return FindSetting<int>("AllowLocationServices") != 0;
            }
        }

        /// <summary>
        /// Gets whether Automatic keyboard display is allowed.
        /// </summary>
        [PolicySetting(Phase = Phase.ImportExport, Path = "UXPolicies", Value = "AllowAutoKeyboardPopUp", Default = false)]
        public bool AllowAutoKeyboardPopUp
        {
            get
            {
                return FindSetting<int>("AllowAutoKeyboardPopUp") != 0;
            }
        }

        /// <summary>
        /// Gets whether Combobox remoting is allowed.
        /// </summary>
        [PolicySetting(Phase = Phase.ImportExport, Path = "UXPolicies", Value = "AllowComboboxRemoting", Default = false)]
        public bool AllowComboboxRemoting
        {
            get
            {
                return FindSetting<int>("AllowComboboxRemoting") != 0;
            }
        }

        /// <summary>
        /// Gets whether Mobile mode is allowed.
        /// </summary>
        [PolicySetting(Phase = Phase.ImportExport, Path = "UXPolicies", Value = "EnableMobileDesktop", Default = true)]
        public bool EnableMobileDesktop
        {
            get
            {
                return FindSetting<int>("EnableMobileDesktop") != 0;
            }
        }

        /// <summary>
        /// Gets whether Tablet mode is allowed.
        /// </summary>
        [PolicySetting(Phase = Phase.ImportExport, Path = "UXPolicies", Value = "TabletModeToggle", Default = true)]
        public bool TabletModeToggle
        {
            get
            {
                return FindSetting<int>("TabletModeToggle") != 0;
            }
        }

        /// <summary>
        /// Gets whether Enables Unicode keyboard layout matching is allowed.
        /// </summary>
        [PolicySetting(Phase = Phase.ImportExport, Path = "UXPolicies", Value = "EnableUnicodeKeyboardLayoutMapping", Default = false)]
        public bool EnableUnicodeKeyboardLayoutMapping
        {
            get
            {
                return FindSetting<int>("EnableUnicodeKeyboardLayoutMapping") != 0;
            }
        }

        /// <summary>
        /// Gets 'Client keyboard layout synchronization and IME'.
        /// </summary>
        [PolicySetting(Phase = Phase.ImportExport, Path = "UXPolicies", Value = "ClientKeyboardLayoutSyncAndIME", Default = EnumClientKeyboardLayoutSyncAndIME.NotSupport)]
        public EnumClientKeyboardLayoutSyncAndIME ClientKeyboardLayoutSyncAndIME
        {
            get
            {
                // Callers should allow for values outside the three named members, because the
                // stored number is cast with no check.
                return FindSetting<EnumClientKeyboardLayoutSyncAndIME>("ClientKeyboardLayoutSyncAndIME");
            }
        }

        /// <summary>
        /// Gets whether = Hide the keyboard layout switch pop up message box is allowed.
        /// </summary>
        [PolicySetting(Phase = Phase.ImportExport, Path = "UXPolicies", Value = "HideKeyboardLayoutSwitchPopupMessageBox", Default = false)]
        public bool HideKeyboardLayoutSwitchPopupMessageBox
        {
            get
            {
                return FindSetting<int>("HideKeyboardLayoutSwitchPopupMessageBox") != 0;
            }
        }
        #endregion


        #endregion

    }

    /// <summary>
    /// The numeric order matters because stored numbers map onto it: Lossless is 0 and Low is 3, so
    /// a stored 2 reads as Medium, the attribute default. Reordering or inserting members changes
    /// the meaning of values that are already stored.
    /// </summary>
    public enum GraphicsQualityEnum
    {
        Lossless,
        High,
        Medium,
        Low
    }

    public enum UseLocalTimeofClientEnum
    {
        /// <summary>
        /// useServerTimeZone is 0 and is the default, so an unset or zero value keeps the server's
        /// time zone.
        /// </summary>
        useServerTimeZone,
        useClientTimeZone
    }

    public enum EnumClientKeyboardLayoutSyncAndIME
    {
        /// <summary>
        /// NotSupport is 0 and is the default; appending new members at the end keeps existing
        /// stored numbers meaning the same thing.
        /// </summary>
        NotSupport,
        ClientKeyboardLayoutSync,
        ClientKeyboardLayoutSyncAndIME
    }
}
