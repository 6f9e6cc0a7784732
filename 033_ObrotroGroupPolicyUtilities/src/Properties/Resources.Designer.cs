namespace Obrotro.GroupPolicy.Utilities.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Obrotro.DevTools.ResXFileCodeGenerator.ResXFileCodeGeneratorExPublicStatic", "5.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal sealed partial class Resources {
        
        private static global::System.Resources.ResourceManager _resourceManager;
        
        private static global::System.Globalization.CultureInfo _culture;

        static Resources() {
            _resourceManager = new global::System.Resources.ResourceManager("Obrotro.GroupPolicy.Utilities.Properties.Resources", typeof(Resources).Assembly);
        }

        private Resources() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                return _resourceManager;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return _culture;
            }
            set {
                _culture = value;
            }
        }
        
        public static string ProductDisplayName_AD {
            get {
                return Resources.RawResources.ProductDisplayName_AD;
            }
        }
        
        public static string ProductDisplayName_XA {
            get {
                return Resources.RawResources.ProductDisplayName_XA;
            }
        }
        
        public static string ProductDisplayName_XD {
            get {
                return Resources.RawResources.ProductDisplayName_XD;
            }
        }
        
        public static string VersionDisplayName_XD5_0 {
            get {
                return Resources.RawResources.VersionDisplayName_XD5_0;
            }
        }
        
        public static string VersionDisplayName_XD5_2 {
            get {
                return Resources.RawResources.VersionDisplayName_XD5_2;
            }
        }
        
        public static string ClientIPErrorEmptyString {
            get {
                return Resources.RawResources.ClientIPErrorEmptyString;
            }
        }
        
        public static string ClientIPErrorInvalid {
            get {
                return Resources.RawResources.ClientIPErrorInvalid;
            }
        }
        
        public static string ClientNameErrorEmptyName {
            get {
                return Resources.RawResources.ClientNameErrorEmptyName;
            }
        }
        
        public static string ClientNameErrorInvalidName {
            get {
                return Resources.RawResources.ClientNameErrorInvalidName;
            }
        }
        
        public static string ClientNameValidCharacters {
            get {
                return Resources.RawResources.ClientNameValidCharacters;
            }
        }
        
        public static string VersionDisplayName_XD7_01_MS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_01_MS;
            }
        }
        
        public static string VersionDisplayName_XD7_01_SS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_01_SS;
            }
        }
        
        public static string VersionDisplayName_XD5_6 {
            get {
                return Resources.RawResources.VersionDisplayName_XD5_6;
            }
        }
        
        public static string ListHeaderSeparator {
            get {
                return Resources.RawResources.ListHeaderSeparator;
            }
        }
        
        public static string ListItemSeparator {
            get {
                return Resources.RawResources.ListItemSeparator;
            }
        }
        
        public static string VersionDisplayName_AllVersions {
            get {
                return Resources.RawResources.VersionDisplayName_AllVersions;
            }
        }
        
        public static string VersionDisplayName_XD7_00_MS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_00_MS;
            }
        }
        
        public static string VersionDisplayName_XD7_00_SS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_00_SS;
            }
        }
        
        public static string ProductSeparator {
            get {
                return Resources.RawResources.ProductSeparator;
            }
        }
        
        public static string VersionDisplayName_XD7_05_MS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_05_MS;
            }
        }
        
        public static string VersionDisplayName_XD7_05_SS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_05_SS;
            }
        }
        
        public static string VersionDisplayName_XD7_06_MS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_06_MS;
            }
        }
        
        public static string VersionDisplayName_XD7_06_SS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_06_SS;
            }
        }
        
        public static string ClientIPErrorBadRange {
            get {
                return Resources.RawResources.ClientIPErrorBadRange;
            }
        }
        
        public static string ClientIPWarning {
            get {
                return Resources.RawResources.ClientIPWarning;
            }
        }
        
        public static string VersionDisplayName_XD7_07_MS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_07_MS;
            }
        }
        
        public static string VersionDisplayName_XD7_07_SS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_07_SS;
            }
        }
        
        public static string VersionDisplayName_XD7_08_MS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_08_MS;
            }
        }
        
        public static string VersionDisplayName_XD7_08_SS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_08_SS;
            }
        }
        
        public static string VersionDisplayName_XD7_09_MS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_09_MS;
            }
        }
        
        public static string VersionDisplayName_XD7_09_SS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_09_SS;
            }
        }
        
        public static string VersionDisplayName_XD7_11_MS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_11_MS;
            }
        }
        
        public static string VersionDisplayName_XD7_11_SS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_11_SS;
            }
        }
        
        public static string VersionDisplayName_XD7_12_MS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_12_MS;
            }
        }
        
        public static string VersionDisplayName_XD7_12_SS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_12_SS;
            }
        }
        
        public static string VersionDisplayName_XD7_13_MS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_13_MS;
            }
        }
        
        public static string VersionDisplayName_XD7_13_SS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_13_SS;
            }
        }
        
        public static string VersionDisplayName_XD7_14_MS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_14_MS;
            }
        }
        
        public static string VersionDisplayName_XD7_14_SS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_14_SS;
            }
        }
        
        public static string VersionDisplayName_XD7_15_MS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_15_MS;
            }
        }
        
        public static string VersionDisplayName_XD7_15_SS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_15_SS;
            }
        }
        
        public static string VersionDisplayName_XD7_16_MS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_16_MS;
            }
        }
        
        public static string VersionDisplayName_XD7_16_SS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_16_SS;
            }
        }
        
        public static string VersionDisplayName_XD7_17_MS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_17_MS;
            }
        }
        
        public static string VersionDisplayName_XD7_17_SS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_17_SS;
            }
        }
        
        public static string VersionDisplayName_XD7_18_MS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_18_MS;
            }
        }
        
        public static string VersionDisplayName_XD7_18_SS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_18_SS;
            }
        }
        
        public static string VersionDisplayName_XD7_19_MS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_19_MS;
            }
        }
        
        public static string VersionDisplayName_XD7_19_SS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_19_SS;
            }
        }
        
        public static string VersionDisplayName_MS {
            get {
                return Resources.RawResources.VersionDisplayName_MS;
            }
        }
        
        public static string VersionDisplayName_SS {
            get {
                return Resources.RawResources.VersionDisplayName_SS;
            }
        }
        
        public static string VersionDisplayName_XD7_20_MS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_20_MS;
            }
        }
        
        public static string VersionDisplayName_XD7_20_SS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_20_SS;
            }
        }
        
        public static string VersionDisplayName_XD7_21_MS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_21_MS;
            }
        }
        
        public static string VersionDisplayName_XD7_21_SS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_21_SS;
            }
        }
        
        public static string VersionDisplayName_XD7_22_MS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_22_MS;
            }
        }
        
        public static string VersionDisplayName_XD7_22_SS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_22_SS;
            }
        }
        
        public static string VersionDisplayName_XD7_23_MS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_23_MS;
            }
        }
        
        public static string VersionDisplayName_XD7_23_SS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_23_SS;
            }
        }
        
        public static string VersionDisplayName_XD7_24_MS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_24_MS;
            }
        }
        
        public static string VersionDisplayName_XD7_24_SS {
            get {
                return Resources.RawResources.VersionDisplayName_XD7_24_SS;
            }
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Obrotro.DevTools.ResXFileCodeGenerator.ResXFileCodeGeneratorExPublicStatic", "5.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public sealed class RawResources {
            
            private RawResources() {
            }
            
            public static string ProductDisplayName_AD {
                get {
                    return Resources.ResourceManager.GetString("ProductDisplayName_AD", Resources.Culture);
                }
            }
            
            public static string ProductDisplayName_XA {
                get {
                    return Resources.ResourceManager.GetString("ProductDisplayName_XA", Resources.Culture);
                }
            }
            
            public static string ProductDisplayName_XD {
                get {
                    return Resources.ResourceManager.GetString("ProductDisplayName_XD", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD5_0 {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD5_0", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD5_2 {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD5_2", Resources.Culture);
                }
            }
            
            public static string ClientIPErrorEmptyString {
                get {
                    return Resources.ResourceManager.GetString("ClientIPErrorEmptyString", Resources.Culture);
                }
            }
            
            public static string ClientIPErrorInvalid {
                get {
                    return Resources.ResourceManager.GetString("ClientIPErrorInvalid", Resources.Culture);
                }
            }
            
            public static string ClientNameErrorEmptyName {
                get {
                    return Resources.ResourceManager.GetString("ClientNameErrorEmptyName", Resources.Culture);
                }
            }
            
            public static string ClientNameErrorInvalidName {
                get {
                    return Resources.ResourceManager.GetString("ClientNameErrorInvalidName", Resources.Culture);
                }
            }
            
            public static string ClientNameValidCharacters {
                get {
                    return Resources.ResourceManager.GetString("ClientNameValidCharacters", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_01_MS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_01_MS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_01_SS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_01_SS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD5_6 {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD5_6", Resources.Culture);
                }
            }
            
            public static string ListHeaderSeparator {
                get {
                    return Resources.ResourceManager.GetString("ListHeaderSeparator", Resources.Culture);
                }
            }
            
            public static string ListItemSeparator {
                get {
                    return Resources.ResourceManager.GetString("ListItemSeparator", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_AllVersions {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_AllVersions", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_00_MS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_00_MS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_00_SS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_00_SS", Resources.Culture);
                }
            }
            
            public static string ProductSeparator {
                get {
                    return Resources.ResourceManager.GetString("ProductSeparator", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_05_MS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_05_MS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_05_SS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_05_SS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_06_MS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_06_MS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_06_SS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_06_SS", Resources.Culture);
                }
            }
            
            public static string ClientIPErrorBadRange {
                get {
                    return Resources.ResourceManager.GetString("ClientIPErrorBadRange", Resources.Culture);
                }
            }
            
            public static string ClientIPWarning {
                get {
                    return Resources.ResourceManager.GetString("ClientIPWarning", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_07_MS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_07_MS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_07_SS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_07_SS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_08_MS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_08_MS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_08_SS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_08_SS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_09_MS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_09_MS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_09_SS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_09_SS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_11_MS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_11_MS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_11_SS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_11_SS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_12_MS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_12_MS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_12_SS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_12_SS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_13_MS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_13_MS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_13_SS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_13_SS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_14_MS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_14_MS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_14_SS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_14_SS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_15_MS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_15_MS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_15_SS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_15_SS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_16_MS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_16_MS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_16_SS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_16_SS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_17_MS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_17_MS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_17_SS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_17_SS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_18_MS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_18_MS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_18_SS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_18_SS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_19_MS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_19_MS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_19_SS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_19_SS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_MS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_MS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_SS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_SS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_20_MS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_20_MS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_20_SS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_20_SS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_21_MS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_21_MS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_21_SS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_21_SS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_22_MS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_22_MS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_22_SS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_22_SS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_23_MS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_23_MS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_23_SS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_23_SS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_24_MS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_24_MS", Resources.Culture);
                }
            }
            
            public static string VersionDisplayName_XD7_24_SS {
                get {
                    return Resources.ResourceManager.GetString("VersionDisplayName_XD7_24_SS", Resources.Culture);
                }
            }
        }
    }
}
