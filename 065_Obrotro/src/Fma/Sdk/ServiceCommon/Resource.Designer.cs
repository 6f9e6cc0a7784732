namespace Obrotro.Fma.Sdk.ServiceCommon
{
    /// <summary>
    /// Contains a set of string resources.
    /// </summary>
 [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Obrotro.DevTools.ResXFileCodeGenerator.ResXFileCodeGeneratorCore", "3.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal sealed class Resource
    {
        private static global::System.Resources.ResourceManager _resourceManager;
        private static global::System.Globalization.CultureInfo _culture;
        static Resource()
        {
            _resourceManager = new global::System.Resources.ResourceManager("Obrotro.Fma.Sdk.ServiceCommon.Resource", typeof(Resource).Assembly);
        }

        private Resource()
        {
        }

        /// <summary>
        /// Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                return _resourceManager;
            }
        }

        /// <summary>
        /// Overrides the current thread's CurrentUICulture property for all resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return _culture;
            }
            set
            {
                _culture = value;
            }
        }
                
        /// <summary>
        /// Resource string for PIPCCommandSuccessful.
        /// </summary>
        public static string PIPCCommandSuccessful
        {
            get
            {
                return Resource.Raw.PIPCCommandSuccessful;
            }
        }
        
        /// <summary>
        /// Resource string for PIPCFailedToAuthenicateWarning.
        /// </summary>
        public static string PIPCFailedToAuthenicateWarning
        {
            get
            {
                return Resource.Raw.PIPCFailedToAuthenicateWarning;
            }
        }
        
        /// <summary>
        /// Resource string for PIPCKeyPort.
        /// </summary>
        public static string PIPCKeyPort(int keyPort)
        {
            return string.Format(Culture, Resource.Raw.PIPCKeyPort, keyPort);
        }
        
        /// <summary>
        /// Resource string for PIPCLogFile.
        /// </summary>
        public static string PIPCLogFile(string logFilename)
        {
            return string.Format(Culture, Resource.Raw.PIPCLogFile, logFilename);
        }
        
        /// <summary>
        /// Resource string for PIPCMachineIsNotDomainJoinedWarning.
        /// </summary>
        public static string PIPCMachineIsNotDomainJoinedWarning
        {
            get
            {
                return Resource.Raw.PIPCMachineIsNotDomainJoinedWarning;
            }
        }
        
        /// <summary>
        /// Resource string for PIPCSDKPort.
        /// </summary>
        public static string PIPCSDKPort(int sdkPort)
        {
            return string.Format(Culture, Resource.Raw.PIPCSDKPort, sdkPort);
        }
        
        /// <summary>
        /// Resource string for PIPCStartingService.
        /// </summary>
        public static string PIPCStartingService(string serviceDisplayName)
        {
            return string.Format(Culture, Resource.Raw.PIPCStartingService, serviceDisplayName);
        }
        
        /// <summary>
        /// Resource string for PIPCStoppingService.
        /// </summary>
        public static string PIPCStoppingService(string serviceDisplayName)
        {
            return string.Format(Culture, Resource.Raw.PIPCStoppingService, serviceDisplayName);
        }
        
        /// <summary>
        /// Resource string for PIPCSvcPort.
        /// </summary>
        public static string PIPCSvcPort(int svcPort)
        {
            return string.Format(Culture, Resource.Raw.PIPCSvcPort, svcPort);
        }
        
        /// <summary>
        /// Resource string for PIPCUserNotLocalAdmin.
        /// </summary>
        public static string PIPCUserNotLocalAdmin
        {
            get
            {
                return Resource.Raw.PIPCUserNotLocalAdmin;
            }
        }
        
        /// <summary>
        /// Resource string for PIPCErrorDetails.
        /// </summary>
        public static string PIPCErrorDetails(string errorDetails)
        {
            return string.Format(Culture, Resource.Raw.PIPCErrorDetails, errorDetails);
        }
        
        /// <summary>
        /// Resource string for PIPCErrorOccurred.
        /// </summary>
        public static string PIPCErrorOccurred(string errorMessage)
        {
            return string.Format(Culture, Resource.Raw.PIPCErrorOccurred, errorMessage);
        }
        
        /// <summary>
        /// Resource string for PIPCFailedToOpenFirewallPorts.
        /// </summary>
        public static string PIPCFailedToOpenFirewallPorts
        {
            get
            {
                return Resource.Raw.PIPCFailedToOpenFirewallPorts;
            }
        }
        
        /// <summary>
        /// Resource string for PIPCFailedToRemoveFirewall.
        /// </summary>
        public static string PIPCFailedToRemoveFirewall(string errorMessage)
        {
            return string.Format(Culture, Resource.Raw.PIPCFailedToRemoveFirewall, errorMessage);
        }
        
        /// <summary>
        /// Resource string for PIPCRegValueAccessFailed.
        /// </summary>
        public static string PIPCRegValueAccessFailed(string schemaName, string errorMessage)
        {
            return string.Format(Culture, Resource.Raw.PIPCRegValueAccessFailed, schemaName, errorMessage);
        }
        
        /// <summary>
        /// Resource string for PIPCRemoveUrlsFailed.
        /// </summary>
        public static string PIPCRemoveUrlsFailed(string errorMessage)
        {
            return string.Format(Culture, Resource.Raw.PIPCRemoveUrlsFailed, errorMessage);
        }
        
        /// <summary>
        /// Resource string for PIPCSetUrlFailed.
        /// </summary>
        public static string PIPCSetUrlFailed(string errorMessage)
        {
            return string.Format(Culture, Resource.Raw.PIPCSetUrlFailed, errorMessage);
        }
        
        /// <summary>
        /// Resource string for PIPCUsageTextHeader.
        /// </summary>
        public static string PIPCUsageTextHeader(string serviceDisplayName)
        {
            return string.Format(Culture, Resource.Raw.PIPCUsageTextHeader, serviceDisplayName);
        }
        
        /// <summary>
        /// Resource string for PIPCUsageTextKeyPort.
        /// </summary>
        public static string PIPCUsageTextKeyPort
        {
            get
            {
                return Resource.Raw.PIPCUsageTextKeyPort;
            }
        }
        
        /// <summary>
        /// Resource string for PIPCUsageTextSvcPort.
        /// </summary>
        public static string PIPCUsageTextSvcPort
        {
            get
            {
                return Resource.Raw.PIPCUsageTextSvcPort;
            }
        }
        
        /// <summary>
        /// Resource string for PIPCODataPort.
        /// </summary>
        public static string PIPCODataPort(int odataPort)
        {
            return string.Format(Culture, Resource.Raw.PIPCODataPort, odataPort);
        }
        
        /// <summary>
        /// Resource string for PIPCUsageTextODataPort.
        /// </summary>
        public static string PIPCUsageTextODataPort
        {
            get
            {
                return Resource.Raw.PIPCUsageTextODataPort;
            }
        }
        
        /// <summary>
        /// Resource string for PIPCUsageTextRequireODataSsl.
        /// </summary>
        public static string PIPCUsageTextRequireODataSsl
        {
            get
            {
                return Resource.Raw.PIPCUsageTextRequireODataSsl;
            }
        }
        
        /// <summary>
        /// Resource string for PIPCUsageTextFirewall.
        /// </summary>
        public static string PIPCUsageTextFirewall
        {
            get
            {
                return Resource.Raw.PIPCUsageTextFirewall;
            }
        }
        
        /// <summary>
        /// Resource string for PIPCUsageTextHelp.
        /// </summary>
        public static string PIPCUsageTextHelp
        {
            get
            {
                return Resource.Raw.PIPCUsageTextHelp;
            }
        }
        
        /// <summary>
        /// Resource string for PIPCUsageTextLogfile.
        /// </summary>
        public static string PIPCUsageTextLogfile
        {
            get
            {
                return Resource.Raw.PIPCUsageTextLogfile;
            }
        }
        
        /// <summary>
        /// Resource string for PIPCUsageTextQuiet.
        /// </summary>
        public static string PIPCUsageTextQuiet
        {
            get
            {
                return Resource.Raw.PIPCUsageTextQuiet;
            }
        }
        
        /// <summary>
        /// Resource string for PIPCUsageTextSdkPort.
        /// </summary>
        public static string PIPCUsageTextSdkPort
        {
            get
            {
                return Resource.Raw.PIPCUsageTextSdkPort;
            }
        }
        
        /// <summary>
        /// Resource string for PIPCUsageTextShow.
        /// </summary>
        public static string PIPCUsageTextShow
        {
            get
            {
                return Resource.Raw.PIPCUsageTextShow;
            }
        }
        
        /// <summary>
        /// Resource string for PIPCUsageTextUninstall.
        /// </summary>
        public static string PIPCUsageTextUninstall
        {
            get
            {
                return Resource.Raw.PIPCUsageTextUninstall;
            }
        }
        
        /// <summary>
        /// Resource string for PIPCUsageTextUpgrade.
        /// </summary>
        public static string PIPCUsageTextUpgrade
        {
            get
            {
                return Resource.Raw.PIPCUsageTextUpgrade;
            }
        }
        
        /// <summary>
        /// Resource string for PIPCInvalidArgumentCombination.
        /// </summary>
        public static string PIPCInvalidArgumentCombination
        {
            get
            {
                return Resource.Raw.PIPCInvalidArgumentCombination;
            }
        }
        
        /// <summary>
        /// Contains raw resources from Resource.resx that are not marked public.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Obrotro.DevTools.ResXFileCodeGenerator.ResXFileCodeGeneratorCore", "3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public sealed class Raw
        {
            private Raw()
            {
            }

            /// <summary>
            /// Resource string for PIPCCommandSuccessful, which is not marked public in Resource.resx.
            /// </summary>
            public static string PIPCCommandSuccessful
            {
                get
                {
                    return Resource.ResourceManager.GetString("PIPCCommandSuccessful", Resource.Culture);
                }
            }
            
            /// <summary>
            /// Resource string for PIPCFailedToAuthenicateWarning, which is not marked public in Resource.resx.
            /// </summary>
            public static string PIPCFailedToAuthenicateWarning
            {
                get
                {
                    return Resource.ResourceManager.GetString("PIPCFailedToAuthenicateWarning", Resource.Culture);
                }
            }
            
            /// <summary>
            /// Resource string for PIPCKeyPort, which is not marked public in Resource.resx.
            /// </summary>
            public static string PIPCKeyPort
            {
                get
                {
                    return Resource.ResourceManager.GetString("PIPCKeyPort", Resource.Culture);
                }
            }
            
            /// <summary>
            /// Resource string for PIPCLogFile, which is not marked public in Resource.resx.
            /// </summary>
            public static string PIPCLogFile
            {
                get
                {
                    return Resource.ResourceManager.GetString("PIPCLogFile", Resource.Culture);
                }
            }
            
            /// <summary>
            /// Resource string for PIPCMachineIsNotDomainJoinedWarning, which is not marked public in Resource.resx.
            /// </summary>
            public static string PIPCMachineIsNotDomainJoinedWarning
            {
                get
                {
                    return Resource.ResourceManager.GetString("PIPCMachineIsNotDomainJoinedWarning", Resource.Culture);
                }
            }
            
            /// <summary>
            /// Resource string for PIPCSDKPort, which is not marked public in Resource.resx.
            /// </summary>
            public static string PIPCSDKPort
            {
                get
                {
                    return Resource.ResourceManager.GetString("PIPCSDKPort", Resource.Culture);
                }
            }
            
            /// <summary>
            /// Resource string for PIPCStartingService, which is not marked public in Resource.resx.
            /// </summary>
            public static string PIPCStartingService
            {
                get
                {
                    return Resource.ResourceManager.GetString("PIPCStartingService", Resource.Culture);
                }
            }
            
            /// <summary>
            /// Resource string for PIPCStoppingService, which is not marked public in Resource.resx.
            /// </summary>
            public static string PIPCStoppingService
            {
                get
                {
                    return Resource.ResourceManager.GetString("PIPCStoppingService", Resource.Culture);
                }
            }
            
            /// <summary>
            /// Resource string for PIPCSvcPort, which is not marked public in Resource.resx.
            /// </summary>
            public static string PIPCSvcPort
            {
                get
                {
                    return Resource.ResourceManager.GetString("PIPCSvcPort", Resource.Culture);
                }
            }
            
            /// <summary>
            /// Resource string for PIPCUserNotLocalAdmin, which is not marked public in Resource.resx.
            /// </summary>
            public static string PIPCUserNotLocalAdmin
            {
                get
                {
                    return Resource.ResourceManager.GetString("PIPCUserNotLocalAdmin", Resource.Culture);
                }
            }
            
            /// <summary>
            /// Resource string for PIPCErrorDetails, which is not marked public in Resource.resx.
            /// </summary>
            public static string PIPCErrorDetails
            {
                get
                {
                    return Resource.ResourceManager.GetString("PIPCErrorDetails", Resource.Culture);
                }
            }
            
            /// <summary>
            /// Resource string for PIPCErrorOccurred, which is not marked public in Resource.resx.
            /// </summary>
            public static string PIPCErrorOccurred
            {
                get
                {
                    return Resource.ResourceManager.GetString("PIPCErrorOccurred", Resource.Culture);
                }
            }
            
            /// <summary>
            /// Resource string for PIPCFailedToOpenFirewallPorts, which is not marked public in Resource.resx.
            /// </summary>
            public static string PIPCFailedToOpenFirewallPorts
            {
                get
                {
                    return Resource.ResourceManager.GetString("PIPCFailedToOpenFirewallPorts", Resource.Culture);
                }
            }
            
            /// <summary>
            /// Resource string for PIPCFailedToRemoveFirewall, which is not marked public in Resource.resx.
            /// </summary>
            public static string PIPCFailedToRemoveFirewall
            {
                get
                {
                    return Resource.ResourceManager.GetString("PIPCFailedToRemoveFirewall", Resource.Culture);
                }
            }
            
            /// <summary>
            /// Resource string for PIPCRegValueAccessFailed, which is not marked public in Resource.resx.
            /// </summary>
            public static string PIPCRegValueAccessFailed
            {
                get
                {
                    return Resource.ResourceManager.GetString("PIPCRegValueAccessFailed", Resource.Culture);
                }
            }
            
            /// <summary>
            /// Resource string for PIPCRemoveUrlsFailed, which is not marked public in Resource.resx.
            /// </summary>
            public static string PIPCRemoveUrlsFailed
            {
                get
                {
                    return Resource.ResourceManager.GetString("PIPCRemoveUrlsFailed", Resource.Culture);
                }
            }
            
            /// <summary>
            /// Resource string for PIPCSetUrlFailed, which is not marked public in Resource.resx.
            /// </summary>
            public static string PIPCSetUrlFailed
            {
                get
                {
                    return Resource.ResourceManager.GetString("PIPCSetUrlFailed", Resource.Culture);
                }
            }
            
            /// <summary>
            /// Resource string for PIPCUsageTextHeader, which is not marked public in Resource.resx.
            /// </summary>
            public static string PIPCUsageTextHeader
            {
                get
                {
                    return Resource.ResourceManager.GetString("PIPCUsageTextHeader", Resource.Culture);
                }
            }
            
            /// <summary>
            /// Resource string for PIPCUsageTextKeyPort, which is not marked public in Resource.resx.
            /// </summary>
            public static string PIPCUsageTextKeyPort
            {
                get
                {
                    return Resource.ResourceManager.GetString("PIPCUsageTextKeyPort", Resource.Culture);
                }
            }
            
            /// <summary>
            /// Resource string for PIPCUsageTextSvcPort, which is not marked public in Resource.resx.
            /// </summary>
            public static string PIPCUsageTextSvcPort
            {
                get
                {
                    return Resource.ResourceManager.GetString("PIPCUsageTextSvcPort", Resource.Culture);
                }
            }
            
            /// <summary>
            /// Resource string for PIPCODataPort, which is not marked public in Resource.resx.
            /// </summary>
            public static string PIPCODataPort
            {
                get
                {
                    return Resource.ResourceManager.GetString("PIPCODataPort", Resource.Culture);
                }
            }
            
            /// <summary>
            /// Resource string for PIPCUsageTextODataPort, which is not marked public in Resource.resx.
            /// </summary>
            public static string PIPCUsageTextODataPort
            {
                get
                {
                    return Resource.ResourceManager.GetString("PIPCUsageTextODataPort", Resource.Culture);
                }
            }
            
            /// <summary>
            /// Resource string for PIPCUsageTextRequireODataSsl, which is not marked public in Resource.resx.
            /// </summary>
            public static string PIPCUsageTextRequireODataSsl
            {
                get
                {
                    return Resource.ResourceManager.GetString("PIPCUsageTextRequireODataSsl", Resource.Culture);
                }
            }
            
            /// <summary>
            /// Resource string for PIPCUsageTextFirewall, which is not marked public in Resource.resx.
            /// </summary>
            public static string PIPCUsageTextFirewall
            {
                get
                {
                    return Resource.ResourceManager.GetString("PIPCUsageTextFirewall", Resource.Culture);
                }
            }
            
            /// <summary>
            /// Resource string for PIPCUsageTextHelp, which is not marked public in Resource.resx.
            /// </summary>
            public static string PIPCUsageTextHelp
            {
                get
                {
                    return Resource.ResourceManager.GetString("PIPCUsageTextHelp", Resource.Culture);
                }
            }
            
            /// <summary>
            /// Resource string for PIPCUsageTextLogfile, which is not marked public in Resource.resx.
            /// </summary>
            public static string PIPCUsageTextLogfile
            {
                get
                {
                    return Resource.ResourceManager.GetString("PIPCUsageTextLogfile", Resource.Culture);
                }
            }
            
            /// <summary>
            /// Resource string for PIPCUsageTextQuiet, which is not marked public in Resource.resx.
            /// </summary>
            public static string PIPCUsageTextQuiet
            {
                get
                {
                    return Resource.ResourceManager.GetString("PIPCUsageTextQuiet", Resource.Culture);
                }
            }
            
            /// <summary>
            /// Resource string for PIPCUsageTextSdkPort, which is not marked public in Resource.resx.
            /// </summary>
            public static string PIPCUsageTextSdkPort
            {
                get
                {
                    return Resource.ResourceManager.GetString("PIPCUsageTextSdkPort", Resource.Culture);
                }
            }
            
            /// <summary>
            /// Resource string for PIPCUsageTextShow, which is not marked public in Resource.resx.
            /// </summary>
            public static string PIPCUsageTextShow
            {
                get
                {
                    return Resource.ResourceManager.GetString("PIPCUsageTextShow", Resource.Culture);
                }
            }
            
            /// <summary>
            /// Resource string for PIPCUsageTextUninstall, which is not marked public in Resource.resx.
            /// </summary>
            public static string PIPCUsageTextUninstall
            {
                get
                {
                    return Resource.ResourceManager.GetString("PIPCUsageTextUninstall", Resource.Culture);
                }
            }
            
            /// <summary>
            /// Resource string for PIPCUsageTextUpgrade, which is not marked public in Resource.resx.
            /// </summary>
            public static string PIPCUsageTextUpgrade
            {
                get
                {
                    return Resource.ResourceManager.GetString("PIPCUsageTextUpgrade", Resource.Culture);
                }
            }
            
            /// <summary>
            /// Resource string for PIPCInvalidArgumentCombination, which is not marked public in Resource.resx.
            /// </summary>
            public static string PIPCInvalidArgumentCombination
            {
                get
                {
                    return Resource.ResourceManager.GetString("PIPCInvalidArgumentCombination", Resource.Culture);
                }
            }
        }
    }
}
