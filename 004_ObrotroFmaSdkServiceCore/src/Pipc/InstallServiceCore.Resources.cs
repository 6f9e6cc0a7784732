namespace Obrotro.Fma.Sdk.ServiceCore.Pipc {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Obrotro.DevTools.ResXFileCodeGenerator.ResXFileCodeGeneratorCore", "3.3.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal sealed class Resources {
        
        private static global::System.Resources.ResourceManager _resourceManager;
        
        private static global::System.Globalization.CultureInfo _culture;
        
        /// <summary>
        ///   Initializes static members of the <see cref="Resources" /> class.
        /// </summary>
        static Resources() {
            Resources._resourceManager = new global::System.Resources.ResourceManager("Obrotro.Fma.Sdk.ServiceCore.Pipc.Resources", typeof(Resources).Assembly);
        }

        /// <summary>
        ///   Prevents a default instance of the <see cref="Resources" /> class from being created.
        /// </summary>
        private Resources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                return Resources._resourceManager;
            }
        }
        
        /// <summary>
        ///   Gets or sets the culture information used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return _culture;
            }
            set {
                _culture = value;
            }
        }
        
        public static string FailedToAuthenicateWarning {
            get {
                return Resources.RawResources.FailedToAuthenicateWarning;
            }
        }

        public static string LogFile(string logFilename) {
            return string.Format(Resources.Culture, Resources.RawResources.LogFile, logFilename);
        }

        public static string MachineIsNotDomainJoinedWarning {
            get {
                return Resources.RawResources.MachineIsNotDomainJoinedWarning;
            }
        }

        public static string SDKPort(ushort sdkPort) {
            return string.Format(Resources.Culture, Resources.RawResources.SDKPort, sdkPort);
        }

        public static string StartingService(string serviceDisplayName) {
            return string.Format(Resources.Culture, Resources.RawResources.StartingService, serviceDisplayName);
        }

        public static string StoppingService(string serviceDisplayName) {
            return string.Format(Resources.Culture, Resources.RawResources.StoppingService, serviceDisplayName);
        }

        public static string SvcPort(ushort svcPort) {
            return string.Format(Resources.Culture, Resources.RawResources.SvcPort, svcPort);
        }

        public static string UserNotLocalAdmin {
            get {
                return Resources.RawResources.UserNotLocalAdmin;
            }
        }

        public static string ErrorDetails(string errorDetails) {
            return string.Format(Resources.Culture, Resources.RawResources.ErrorDetails, errorDetails);
        }

        public static string FailedToOpenFirewallPorts {
            get {
                return Resources.RawResources.FailedToOpenFirewallPorts;
            }
        }

        public static string FailedToRemoveFirewall(string errorMessage) {
            return string.Format(Resources.Culture, Resources.RawResources.FailedToRemoveFirewall, errorMessage);
        }

        public static string RegValueAccessFailed(string schemaName, string errorMessage) {
            return string.Format(Resources.Culture, Resources.RawResources.RegValueAccessFailed, schemaName, errorMessage);
        }

        public static string RemoveUrlsFailed(string errorMessage) {
            return string.Format(Resources.Culture, Resources.RawResources.RemoveUrlsFailed, errorMessage);
        }

        public static string SetUrlFailed(string errorMessage) {
            return string.Format(Resources.Culture, Resources.RawResources.SetUrlFailed, errorMessage);
        }

        public static string UsageTextHeader(string serviceDisplayName) {
            return string.Format(Resources.Culture, Resources.RawResources.UsageTextHeader, serviceDisplayName);
        }

        public static string UsageTextSvcPort {
            get {
                return Resources.RawResources.UsageTextSvcPort;
            }
        }

        public static string UsageTextFirewall {
            get {
                return Resources.RawResources.UsageTextFirewall;
            }
        }

        public static string UsageTextHelp {
            get {
                return Resources.RawResources.UsageTextHelp;
            }
        }

        public static string UsageTextLogfile {
            get {
                return Resources.RawResources.UsageTextLogfile;
            }
        }

        public static string UsageTextQuiet {
            get {
                return Resources.RawResources.UsageTextQuiet;
            }
        }

        public static string UsageTextSdkPort {
            get {
                return Resources.RawResources.UsageTextSdkPort;
            }
        }

        public static string UsageTextShow {
            get {
                return Resources.RawResources.UsageTextShow;
            }
        }

        public static string UsageTextUninstall {
            get {
                return Resources.RawResources.UsageTextUninstall;
            }
        }

        public static string UsageTextUpgrade {
            get {
                return Resources.RawResources.UsageTextUpgrade;
            }
        }

        public static string UsageTextClearLogfile {
            get {
                return Resources.RawResources.UsageTextClearLogfile;
            }
        }

        public static string UsageTextInstall {
            get {
                return Resources.RawResources.UsageTextInstall;
            }
        }

        public static string UsageTextRun {
            get {
                return Resources.RawResources.UsageTextRun;
            }
        }

        public static string UsageTextServiceType {
            get {
                return Resources.RawResources.UsageTextServiceType;
            }
        }

        /// <summary>
        ///    A strongly-typed resource class, for looking up localized strings, etc.
        /// </summary>
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Obrotro.DevTools.ResXFileCodeGenerator.ResXFileCodeGeneratorCore", "3.3.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public sealed class RawResources {
            
            /// <summary>
            ///   Prevents a default instance of the <see cref="RawResources" /> class from being created.
            /// </summary>
            private RawResources() {
            }
        
            public static string FailedToAuthenicateWarning {
                get {
                    return Resources.ResourceManager.GetString("FailedToAuthenicateWarning", Resources.Culture);
                }
            }

            public static string LogFile {
                get {
                    return Resources.ResourceManager.GetString("LogFile", Resources.Culture);
                }
            }

            public static string MachineIsNotDomainJoinedWarning {
                get {
                    return Resources.ResourceManager.GetString("MachineIsNotDomainJoinedWarning", Resources.Culture);
                }
            }

            public static string SDKPort {
                get {
                    return Resources.ResourceManager.GetString("SDKPort", Resources.Culture);
                }
            }

            public static string StartingService {
                get {
                    return Resources.ResourceManager.GetString("StartingService", Resources.Culture);
                }
            }

            public static string StoppingService {
                get {
                    return Resources.ResourceManager.GetString("StoppingService", Resources.Culture);
                }
            }

            public static string SvcPort {
                get {
                    return Resources.ResourceManager.GetString("SvcPort", Resources.Culture);
                }
            }

            public static string UserNotLocalAdmin {
                get {
                    return Resources.ResourceManager.GetString("UserNotLocalAdmin", Resources.Culture);
                }
            }

            public static string ErrorDetails {
                get {
                    return Resources.ResourceManager.GetString("ErrorDetails", Resources.Culture);
                }
            }

            public static string FailedToOpenFirewallPorts {
                get {
                    return Resources.ResourceManager.GetString("FailedToOpenFirewallPorts", Resources.Culture);
                }
            }

            public static string FailedToRemoveFirewall {
                get {
                    return Resources.ResourceManager.GetString("FailedToRemoveFirewall", Resources.Culture);
                }
            }

            public static string RegValueAccessFailed {
                get {
                    return Resources.ResourceManager.GetString("RegValueAccessFailed", Resources.Culture);
                }
            }

            public static string RemoveUrlsFailed {
                get {
                    return Resources.ResourceManager.GetString("RemoveUrlsFailed", Resources.Culture);
                }
            }

            public static string SetUrlFailed {
                get {
                    return Resources.ResourceManager.GetString("SetUrlFailed", Resources.Culture);
                }
            }

            public static string UsageTextHeader {
                get {
                    return Resources.ResourceManager.GetString("UsageTextHeader", Resources.Culture);
                }
            }

            public static string UsageTextSvcPort {
                get {
                    return Resources.ResourceManager.GetString("UsageTextSvcPort", Resources.Culture);
                }
            }

            public static string UsageTextFirewall {
                get {
                    return Resources.ResourceManager.GetString("UsageTextFirewall", Resources.Culture);
                }
            }

            public static string UsageTextHelp {
                get {
                    return Resources.ResourceManager.GetString("UsageTextHelp", Resources.Culture);
                }
            }

            public static string UsageTextLogfile {
                get {
                    return Resources.ResourceManager.GetString("UsageTextLogfile", Resources.Culture);
                }
            }

            public static string UsageTextQuiet {
                get {
                    return Resources.ResourceManager.GetString("UsageTextQuiet", Resources.Culture);
                }
            }

            public static string UsageTextSdkPort {
                get {
                    return Resources.ResourceManager.GetString("UsageTextSdkPort", Resources.Culture);
                }
            }

            public static string UsageTextShow {
                get {
                    return Resources.ResourceManager.GetString("UsageTextShow", Resources.Culture);
                }
            }

            public static string UsageTextUninstall {
                get {
                    return Resources.ResourceManager.GetString("UsageTextUninstall", Resources.Culture);
                }
            }

            public static string UsageTextUpgrade {
                get {
                    return Resources.ResourceManager.GetString("UsageTextUpgrade", Resources.Culture);
                }
            }

            public static string UsageTextClearLogfile {
                get {
                    return Resources.ResourceManager.GetString("UsageTextClearLogfile", Resources.Culture);
                }
            }

            public static string UsageTextInstall {
                get {
                    return Resources.ResourceManager.GetString("UsageTextInstall", Resources.Culture);
                }
            }

            public static string UsageTextRun {
                get {
                    return Resources.ResourceManager.GetString("UsageTextRun", Resources.Culture);
                }
            }

            public static string UsageTextServiceType {
                get {
                    return Resources.ResourceManager.GetString("UsageTextServiceType", Resources.Culture);
                }
            }
        }
    }
}
