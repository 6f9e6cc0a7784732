namespace Obrotro.MetaInstaller.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string LogToCDF {
            get {
                return ((string)(this["LogToCDF"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string LogFileName {
            get {
                return ((string)(this["LogFileName"]));
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string LogToConsole {
            get {
                return ((string)(this["LogToConsole"]));
            }
            set {
                this["LogToConsole"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string OverwriteLogFile {
            get {
                return ((string)(this["OverwriteLogFile"]));
            }
            set {
                this["OverwriteLogFile"] = value;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("7C57BFC2-CAA2-4a7f-8A81-4D9DEC545EF4")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string MediaGuid_Full {
            get {
                return ((string)(this["MediaGuid_Full"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("F8D0A1D9-128F-4a86-842D-C61294BA0A02")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string MediaGuid_Upgrade {
            get {
                return ((string)(this["MediaGuid_Upgrade"]));
            }
        }
    }
}
