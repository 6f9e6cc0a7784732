namespace Obrotro.Fma.Sdk.ServiceCommon
{
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Obrotro.DevTools.ResXFileCodeGenerator.ResXFileCodeGeneratorCore", "3.0.0.0")]
    internal sealed class ResourceInstance
    {
        private static global::System.Resources.ResourceManager _resourceManager;

        private global::System.Globalization.CultureInfo _culture;

        private RawInstance _raw;
    
        static ResourceInstance()
        {
            _resourceManager = Resource.ResourceManager;
        }

        public ResourceInstance()
        {
            _raw = new RawInstance(this);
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
        /// Overrides the current thread's CurrentUICulture property for all resource lookups using this strongly typed resource class..
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public global::System.Globalization.CultureInfo Culture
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

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public RawInstance Raw
        {
            get
            {
                return _raw;
            }
        }
    
        /// <summary>
        /// Resource string for PIPCCommandSuccessful.
        /// </summary>
        public string PIPCCommandSuccessful
        {
            get
            {
                return Raw.PIPCCommandSuccessful;
            }
        }
    
        /// <summary>
        /// Resource string for PIPCFailedToAuthenicateWarning.
        /// </summary>
        public string PIPCFailedToAuthenicateWarning
        {
            get
            {
                return Raw.PIPCFailedToAuthenicateWarning;
            }
        }
    
        /// <summary>
        /// Resource string for PIPCKeyPort.
        /// </summary>
        public string PIPCKeyPort(int keyPort)
        {
            return string.Format(Culture, Raw.PIPCKeyPort, keyPort);
        }
    
        /// <summary>
        /// Resource string for PIPCLogFile.
        /// </summary>
        public string PIPCLogFile(string logFilename)
        {
            return string.Format(Culture, Raw.PIPCLogFile, logFilename);
        }
    
        /// <summary>
        /// Resource string for PIPCMachineIsNotDomainJoinedWarning.
        /// </summary>
        public string PIPCMachineIsNotDomainJoinedWarning
        {
            get
            {
                return Raw.PIPCMachineIsNotDomainJoinedWarning;
            }
        }
    
        /// <summary>
        /// Resource string for PIPCSDKPort.
        /// </summary>
        public string PIPCSDKPort(int sdkPort)
        {
            return string.Format(Culture, Raw.PIPCSDKPort, sdkPort);
        }
    
        /// <summary>
        /// Resource string for PIPCStartingService.
        /// </summary>
        public string PIPCStartingService(string serviceDisplayName)
        {
            return string.Format(Culture, Raw.PIPCStartingService, serviceDisplayName);
        }
    
        /// <summary>
        /// Resource string for PIPCStoppingService.
        /// </summary>
        public string PIPCStoppingService(string serviceDisplayName)
        {
            return string.Format(Culture, Raw.PIPCStoppingService, serviceDisplayName);
        }
    
        /// <summary>
        /// Resource string for PIPCSvcPort.
        /// </summary>
        public string PIPCSvcPort(int svcPort)
        {
            return string.Format(Culture, Raw.PIPCSvcPort, svcPort);
        }
    
        /// <summary>
        /// Resource string for PIPCUserNotLocalAdmin.
        /// </summary>
        public string PIPCUserNotLocalAdmin
        {
            get
            {
                return Raw.PIPCUserNotLocalAdmin;
            }
        }
    
        /// <summary>
        /// Resource string for PIPCErrorDetails.
        /// </summary>
        public string PIPCErrorDetails(string errorDetails)
        {
            return string.Format(Culture, Raw.PIPCErrorDetails, errorDetails);
        }
    
        /// <summary>
        /// Resource string for PIPCErrorOccurred.
        /// </summary>
        public string PIPCErrorOccurred(string errorMessage)
        {
            return string.Format(Culture, Raw.PIPCErrorOccurred, errorMessage);
        }
    
        /// <summary>
        /// Resource string for PIPCFailedToOpenFirewallPorts.
        /// </summary>
        public string PIPCFailedToOpenFirewallPorts
        {
            get
            {
                return Raw.PIPCFailedToOpenFirewallPorts;
            }
        }
    
        /// <summary>
        /// Resource string for PIPCFailedToRemoveFirewall.
        /// </summary>
        public string PIPCFailedToRemoveFirewall(string errorMessage)
        {
            return string.Format(Culture, Raw.PIPCFailedToRemoveFirewall, errorMessage);
        }
    
        /// <summary>
        /// Resource string for PIPCRegValueAccessFailed.
        /// </summary>
        public string PIPCRegValueAccessFailed(string schemaName, string errorMessage)
        {
            return string.Format(Culture, Raw.PIPCRegValueAccessFailed, schemaName, errorMessage);
        }
    
        /// <summary>
        /// Resource string for PIPCRemoveUrlsFailed.
        /// </summary>
        public string PIPCRemoveUrlsFailed(string errorMessage)
        {
            return string.Format(Culture, Raw.PIPCRemoveUrlsFailed, errorMessage);
        }
    
        /// <summary>
        /// Resource string for PIPCSetUrlFailed.
        /// </summary>
        public string PIPCSetUrlFailed(string errorMessage)
        {
            return string.Format(Culture, Raw.PIPCSetUrlFailed, errorMessage);
        }
    
        /// <summary>
        /// Resource string for PIPCUsageTextHeader.
        /// </summary>
        public string PIPCUsageTextHeader(string serviceDisplayName)
        {
            return string.Format(Culture, Raw.PIPCUsageTextHeader, serviceDisplayName);
        }
    
        /// <summary>
        /// Resource string for PIPCUsageTextKeyPort.
        /// </summary>
        public string PIPCUsageTextKeyPort
        {
            get
            {
                return Raw.PIPCUsageTextKeyPort;
            }
        }
    
        /// <summary>
        /// Resource string for PIPCUsageTextSvcPort.
        /// </summary>
        public string PIPCUsageTextSvcPort
        {
            get
            {
                return Raw.PIPCUsageTextSvcPort;
            }
        }
    
        /// <summary>
        /// Resource string for PIPCODataPort.
        /// </summary>
        public string PIPCODataPort(int odataPort)
        {
            return string.Format(Culture, Raw.PIPCODataPort, odataPort);
        }
    
        /// <summary>
        /// Resource string for PIPCUsageTextODataPort.
        /// </summary>
        public string PIPCUsageTextODataPort
        {
            get
            {
                return Raw.PIPCUsageTextODataPort;
            }
        }
    
        /// <summary>
        /// Resource string for PIPCUsageTextRequireODataSsl.
        /// </summary>
        public string PIPCUsageTextRequireODataSsl
        {
            get
            {
                return Raw.PIPCUsageTextRequireODataSsl;
            }
        }
    
        /// <summary>
        /// Resource string for PIPCUsageTextFirewall.
        /// </summary>
        public string PIPCUsageTextFirewall
        {
            get
            {
                return Raw.PIPCUsageTextFirewall;
            }
        }
    
        /// <summary>
        /// Resource string for PIPCUsageTextHelp.
        /// </summary>
        public string PIPCUsageTextHelp
        {
            get
            {
                return Raw.PIPCUsageTextHelp;
            }
        }
    
        /// <summary>
        /// Resource string for PIPCUsageTextLogfile.
        /// </summary>
        public string PIPCUsageTextLogfile
        {
            get
            {
                return Raw.PIPCUsageTextLogfile;
            }
        }
    
        /// <summary>
        /// Resource string for PIPCUsageTextQuiet.
        /// </summary>
        public string PIPCUsageTextQuiet
        {
            get
            {
                return Raw.PIPCUsageTextQuiet;
            }
        }
    
        /// <summary>
        /// Resource string for PIPCUsageTextSdkPort.
        /// </summary>
        public string PIPCUsageTextSdkPort
        {
            get
            {
                return Raw.PIPCUsageTextSdkPort;
            }
        }
    
        /// <summary>
        /// Resource string for PIPCUsageTextShow.
        /// </summary>
        public string PIPCUsageTextShow
        {
            get
            {
                return Raw.PIPCUsageTextShow;
            }
        }
    
        /// <summary>
        /// Resource string for PIPCUsageTextUninstall.
        /// </summary>
        public string PIPCUsageTextUninstall
        {
            get
            {
                return Raw.PIPCUsageTextUninstall;
            }
        }
    
        /// <summary>
        /// Resource string for PIPCUsageTextUpgrade.
        /// </summary>
        public string PIPCUsageTextUpgrade
        {
            get
            {
                return Raw.PIPCUsageTextUpgrade;
            }
        }
    
        /// <summary>
        /// Resource string for PIPCInvalidArgumentCombination.
        /// </summary>
        public string PIPCInvalidArgumentCombination
        {
            get
            {
                return Raw.PIPCInvalidArgumentCombination;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Obrotro.DevTools.ResXFileCodeGenerator.ResXFileCodeGeneratorCore", "3.0.0.0")]
        public sealed class RawInstance
        {
            private ResourceInstance _parent;
        
            public RawInstance(ResourceInstance parent)
            {
                _parent = parent;
            }
        
            /// <summary>
            /// Resource string for PIPCCommandSuccessful, which is not marked public in Resource.resx.
            /// </summary>
            public string PIPCCommandSuccessful
            {
                get
                {
                    return ResourceInstance.ResourceManager.GetString("PIPCCommandSuccessful", _parent.Culture);
                }
            }
        
            /// <summary>
            /// Resource string for PIPCFailedToAuthenicateWarning, which is not marked public in Resource.resx.
            /// </summary>
            public string PIPCFailedToAuthenicateWarning
            {
                get
                {
                    return ResourceInstance.ResourceManager.GetString("PIPCFailedToAuthenicateWarning", _parent.Culture);
                }
            }
        
            /// <summary>
            /// Resource string for PIPCKeyPort, which is not marked public in Resource.resx.
            /// </summary>
            public string PIPCKeyPort
            {
                get
                {
                    return ResourceInstance.ResourceManager.GetString("PIPCKeyPort", _parent.Culture);
                }
            }
        
            /// <summary>
            /// Resource string for PIPCLogFile, which is not marked public in Resource.resx.
            /// </summary>
            public string PIPCLogFile
            {
                get
                {
                    return ResourceInstance.ResourceManager.GetString("PIPCLogFile", _parent.Culture);
                }
            }
        
            /// <summary>
            /// Resource string for PIPCMachineIsNotDomainJoinedWarning, which is not marked public in Resource.resx.
            /// </summary>
            public string PIPCMachineIsNotDomainJoinedWarning
            {
                get
                {
                    return ResourceInstance.ResourceManager.GetString("PIPCMachineIsNotDomainJoinedWarning", _parent.Culture);
                }
            }
        
            /// <summary>
            /// Resource string for PIPCSDKPort, which is not marked public in Resource.resx.
            /// </summary>
            public string PIPCSDKPort
            {
                get
                {
                    return ResourceInstance.ResourceManager.GetString("PIPCSDKPort", _parent.Culture);
                }
            }
        
            /// <summary>
            /// Resource string for PIPCStartingService, which is not marked public in Resource.resx.
            /// </summary>
            public string PIPCStartingService
            {
                get
                {
                    return ResourceInstance.ResourceManager.GetString("PIPCStartingService", _parent.Culture);
                }
            }
        
            /// <summary>
            /// Resource string for PIPCStoppingService, which is not marked public in Resource.resx.
            /// </summary>
            public string PIPCStoppingService
            {
                get
                {
                    return ResourceInstance.ResourceManager.GetString("PIPCStoppingService", _parent.Culture);
                }
            }
        
            /// <summary>
            /// Resource string for PIPCSvcPort, which is not marked public in Resource.resx.
            /// </summary>
            public string PIPCSvcPort
            {
                get
                {
                    return ResourceInstance.ResourceManager.GetString("PIPCSvcPort", _parent.Culture);
                }
            }
        
            /// <summary>
            /// Resource string for PIPCUserNotLocalAdmin, which is not marked public in Resource.resx.
            /// </summary>
            public string PIPCUserNotLocalAdmin
            {
                get
                {
                    return ResourceInstance.ResourceManager.GetString("PIPCUserNotLocalAdmin", _parent.Culture);
                }
            }
        
            /// <summary>
            /// Resource string for PIPCErrorDetails, which is not marked public in Resource.resx.
            /// </summary>
            public string PIPCErrorDetails
            {
                get
                {
                    return ResourceInstance.ResourceManager.GetString("PIPCErrorDetails", _parent.Culture);
                }
            }
        
            /// <summary>
            /// Resource string for PIPCErrorOccurred, which is not marked public in Resource.resx.
            /// </summary>
            public string PIPCErrorOccurred
            {
                get
                {
                    return ResourceInstance.ResourceManager.GetString("PIPCErrorOccurred", _parent.Culture);
                }
            }
        
            /// <summary>
            /// Resource string for PIPCFailedToOpenFirewallPorts, which is not marked public in Resource.resx.
            /// </summary>
            public string PIPCFailedToOpenFirewallPorts
            {
                get
                {
                    return ResourceInstance.ResourceManager.GetString("PIPCFailedToOpenFirewallPorts", _parent.Culture);
                }
            }
        
            /// <summary>
            /// Resource string for PIPCFailedToRemoveFirewall, which is not marked public in Resource.resx.
            /// </summary>
            public string PIPCFailedToRemoveFirewall
            {
                get
                {
                    return ResourceInstance.ResourceManager.GetString("PIPCFailedToRemoveFirewall", _parent.Culture);
                }
            }
        
            /// <summary>
            /// Resource string for PIPCRegValueAccessFailed, which is not marked public in Resource.resx.
            /// </summary>
            public string PIPCRegValueAccessFailed
            {
                get
                {
                    return ResourceInstance.ResourceManager.GetString("PIPCRegValueAccessFailed", _parent.Culture);
                }
            }
        
            /// <summary>
            /// Resource string for PIPCRemoveUrlsFailed, which is not marked public in Resource.resx.
            /// </summary>
            public string PIPCRemoveUrlsFailed
            {
                get
                {
                    return ResourceInstance.ResourceManager.GetString("PIPCRemoveUrlsFailed", _parent.Culture);
                }
            }
        
            /// <summary>
            /// Resource string for PIPCSetUrlFailed, which is not marked public in Resource.resx.
            /// </summary>
            public string PIPCSetUrlFailed
            {
                get
                {
                    return ResourceInstance.ResourceManager.GetString("PIPCSetUrlFailed", _parent.Culture);
                }
            }
        
            /// <summary>
            /// Resource string for PIPCUsageTextHeader, which is not marked public in Resource.resx.
            /// </summary>
            public string PIPCUsageTextHeader
            {
                get
                {
                    return ResourceInstance.ResourceManager.GetString("PIPCUsageTextHeader", _parent.Culture);
                }
            }
        
            /// <summary>
            /// Resource string for PIPCUsageTextKeyPort, which is not marked public in Resource.resx.
            /// </summary>
            public string PIPCUsageTextKeyPort
            {
                get
                {
                    return ResourceInstance.ResourceManager.GetString("PIPCUsageTextKeyPort", _parent.Culture);
                }
            }
        
            /// <summary>
            /// Resource string for PIPCUsageTextSvcPort, which is not marked public in Resource.resx.
            /// </summary>
            public string PIPCUsageTextSvcPort
            {
                get
                {
                    return ResourceInstance.ResourceManager.GetString("PIPCUsageTextSvcPort", _parent.Culture);
                }
            }
        
            /// <summary>
            /// Resource string for PIPCODataPort, which is not marked public in Resource.resx.
            /// </summary>
            public string PIPCODataPort
            {
                get
                {
                    return ResourceInstance.ResourceManager.GetString("PIPCODataPort", _parent.Culture);
                }
            }
        
            /// <summary>
            /// Resource string for PIPCUsageTextODataPort, which is not marked public in Resource.resx.
            /// </summary>
            public string PIPCUsageTextODataPort
            {
                get
                {
                    return ResourceInstance.ResourceManager.GetString("PIPCUsageTextODataPort", _parent.Culture);
                }
            }
        
            /// <summary>
            /// Resource string for PIPCUsageTextRequireODataSsl, which is not marked public in Resource.resx.
            /// </summary>
            public string PIPCUsageTextRequireODataSsl
            {
                get
                {
                    return ResourceInstance.ResourceManager.GetString("PIPCUsageTextRequireODataSsl", _parent.Culture);
                }
            }
        
            /// <summary>
            /// Resource string for PIPCUsageTextFirewall, which is not marked public in Resource.resx.
            /// </summary>
            public string PIPCUsageTextFirewall
            {
                get
                {
                    return ResourceInstance.ResourceManager.GetString("PIPCUsageTextFirewall", _parent.Culture);
                }
            }
        
            /// <summary>
            /// Resource string for PIPCUsageTextHelp, which is not marked public in Resource.resx.
            /// </summary>
            public string PIPCUsageTextHelp
            {
                get
                {
                    return ResourceInstance.ResourceManager.GetString("PIPCUsageTextHelp", _parent.Culture);
                }
            }
        
            /// <summary>
            /// Resource string for PIPCUsageTextLogfile, which is not marked public in Resource.resx.
            /// </summary>
            public string PIPCUsageTextLogfile
            {
                get
                {
                    return ResourceInstance.ResourceManager.GetString("PIPCUsageTextLogfile", _parent.Culture);
                }
            }
        
            /// <summary>
            /// Resource string for PIPCUsageTextQuiet, which is not marked public in Resource.resx.
            /// </summary>
            public string PIPCUsageTextQuiet
            {
                get
                {
                    return ResourceInstance.ResourceManager.GetString("PIPCUsageTextQuiet", _parent.Culture);
                }
            }
        
            /// <summary>
            /// Resource string for PIPCUsageTextSdkPort, which is not marked public in Resource.resx.
            /// </summary>
            public string PIPCUsageTextSdkPort
            {
                get
                {
                    return ResourceInstance.ResourceManager.GetString("PIPCUsageTextSdkPort", _parent.Culture);
                }
            }
        
            /// <summary>
            /// Resource string for PIPCUsageTextShow, which is not marked public in Resource.resx.
            /// </summary>
            public string PIPCUsageTextShow
            {
                get
                {
                    return ResourceInstance.ResourceManager.GetString("PIPCUsageTextShow", _parent.Culture);
                }
            }
        
            /// <summary>
            /// Resource string for PIPCUsageTextUninstall, which is not marked public in Resource.resx.
            /// </summary>
            public string PIPCUsageTextUninstall
            {
                get
                {
                    return ResourceInstance.ResourceManager.GetString("PIPCUsageTextUninstall", _parent.Culture);
                }
            }
        
            /// <summary>
            /// Resource string for PIPCUsageTextUpgrade, which is not marked public in Resource.resx.
            /// </summary>
            public string PIPCUsageTextUpgrade
            {
                get
                {
                    return ResourceInstance.ResourceManager.GetString("PIPCUsageTextUpgrade", _parent.Culture);
                }
            }
        
            /// <summary>
            /// Resource string for PIPCInvalidArgumentCombination, which is not marked public in Resource.resx.
            /// </summary>
            public string PIPCInvalidArgumentCombination
            {
                get
                {
                    return ResourceInstance.ResourceManager.GetString("PIPCInvalidArgumentCombination", _parent.Culture);
                }
            }
        }
    }
}
