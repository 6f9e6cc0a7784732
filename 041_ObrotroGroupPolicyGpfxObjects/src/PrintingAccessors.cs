using System;
using System.Collections.Generic;
using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.GroupPolicy.GpfxObjects
{
    /// <summary>
    /// An accessor class for policy settings which are applied
    /// at VE Instance scope.
    /// </summary>
    public class PrintingAccessors: PolicySettingsBase
    {
        /// <summary>
        /// A preconstructed PrintingAccessors object which supports the
        /// platform's Delegating session awareness and
        /// copy-on-write caching. This is the class instance which a
        /// normal policy plugin will use.
        /// </summary>
        public static PrintingAccessors Settings { get; private set; }

        /// <summary>
        /// Initializes the static 'Settings' variable with an instance
        /// of this class which uses implicit session awareness and
        /// copy-on-write caching.
        /// </summary>
        /// <remarks>
        /// This should only be used once when loading the backing plugin.
        /// </remarks>
        /// <exception cref="InvalidOperationException">
        /// This method was called more than once
        /// </exception>
        public static void Initialize()
        {
            // The parameterless overload keeps the default caching mode; pass true only when every
            // setting should be loaded up front.
            Initialize(false);
        }

        public static void Initialize(bool preload)
        {
            // The guard runs before any assignment, so a second call throws and leaves the first
            // instance and its cache untouched.
            if (Settings != null)
            {
                throw new InvalidOperationException(
                    "PrintingAccessors.Initialize called repeatedly");
            }

            // The private constructor skips Init, so Caching can still be changed here before Init
            // runs below.
            Settings = new PrintingAccessors();

            if (preload)
            {
                // Caching is set before Init so that Init already sees the preloaded mode; setting
                // it afterwards would come too late for that call.
                Settings.Caching = CacheSetting.CachePreloaded;
            }

            // Settings is assigned before Init, so while Init runs, Settings is already non-null
            // and a repeated Initialize call throws.
            Settings.Init();
        }

        /// <summary>
        /// Explicitly specifies a VE Instance session to manage.
        /// </summary>
        /// <param name="sessionId">
        /// The session Id to use
        /// </param>
        public PrintingAccessors(int sessionId)
        {
            // The session must be set before Init, because Init is what binds this instance to its
            // session.
            ExplicitSession = sessionId;
            Init();
        }

        /// <summary>
        /// Explicitly specifies a VE Instance session to manage.
        /// </summary>
        /// <param name="sessionKey">
        /// The session Key to use
        /// </param>
        public PrintingAccessors(Guid sessionKey)
        {
            // As with the integer overload, the key is stored before Init so that Init sees it.
            ExplicitSessionKey = sessionKey;
            Init();
        }

        /// <summary>
        /// Constructs an instance which uses non-default locking and caching
        /// modes.
        /// </summary>
        /// <param name="locking">Locking mode</param>
        /// <param name="caching">Caching mode</param>
        public PrintingAccessors(LockSetting locking, CacheSetting caching)
        {
            // Both modes are assigned before Init; changing them after construction would not
            // affect what Init set up.
            Locking = locking;
            Caching = caching;
            Init();
        }

        /// <summary>
        /// This constructor deliberately does not call Init, so only Initialize may use it, and it
        /// must call Init itself.
        /// </summary>
        private PrintingAccessors()
        {
            
        }
        /// <summary>
        /// This setting controls the printers assigned to a session.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConnection,
            Path = "PrintingPolicies",
            Value = "PrinterAssignments",
            Default = new string[]{})]
        public IEnumerable<string> PrinterAssignments
        {
            get
            {
                // The default is an empty array, so when nothing is configured this returns an
                // empty sequence.
                return FindSetting<IEnumerable<string>>("PrinterAssignments");
            }
        }
        /// <summary>
        /// This setting chooses printers that are auto-created.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConnection,
            Path = "PrintingPolicies",
            Value = "AutoCreateClientPrinters",
            Default = AutoCreateClientPrintersEnum.All)]
        public AutoCreateClientPrintersEnum AutoCreateClientPrinters
        {
            get
            {
                return FindSetting<AutoCreateClientPrintersEnum>("AutoCreateClientPrinters");
            }
        }
        /// <summary>
        /// This setting tells the server whether to use Standard Printer Names or Legacy Printer Names.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConnection,
            Path = "PrintingPolicies",
            Value = "ClientPrinterNames",
            Default = ClientPrinterNamesEnum.StandardPrinterNames)]
        public ClientPrinterNamesEnum ClientPrinterNames
        {
            get
            {
                return FindSetting<ClientPrinterNamesEnum>("ClientPrinterNames");
            }
        }
        /// <summary>
        /// This setting controls whether printer properties retained on server or client.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConnection,
            Path = "PrintingPolicies",
            Value = "RetainPrinterProperties",
            Default = RetainPrinterPropertiesEnum.FallbackToHost)]
        public RetainPrinterPropertiesEnum RetainPrinterProperties
        {
            get
            {
                return FindSetting<RetainPrinterPropertiesEnum>("RetainPrinterProperties");
            }
        }
        /// <summary>
        /// This setting controls whether client printers can directly connect to the print server.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConnection,
            Path = "PrintingPolicies",
            Value = "AllowDirectConnectToPrintServer",
            Default = true)]
        public bool AllowDirectConnectToPrintServer
        {
            get
            {
                // Boolean settings are read as int and turned into bool by comparing with zero, so
                // any non-zero value, negative ones included, counts as true.
                return FindSetting<int>("AllowDirectConnectToPrintServer")!=0;
            }
        }
        /// <summary>
        /// This policy controls whether printer drivers are automatically installed when Windows does not find them.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConnection,
            Path = "PrintingPolicies",
            Value = "AllowInboxDriverAutoInstall",
            Default = true)]
        public bool AllowInboxDriverAutoInstall
        {
            get
            {
                // The default is true; only a stored 0 turns automatic driver installation off.
                return FindSetting<int>("AllowInboxDriverAutoInstall")!=0;
            }
        }
        /// <summary>
        /// This policy controls whether the Universal Print driver is used to connect to client printers.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConnection,
            Path = "PrintingPolicies",
            Value = "UPDUsage",
            Default = UPDUsageEnum.FallbackToUPD)]
        public UPDUsageEnum UPDUsage
        {
            get
            {
                return FindSetting<UPDUsageEnum>("UPDUsage");
            }
        }
        /// <summary>
        /// This setting controls the default client printer.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConnection,
            Path = "PrintingPolicies",
            Value = "DefaultClientPrinter",
            Default = "ClientDefault")]
        public string DefaultClientPrinter
        {
            get
            {
                // The default is the text "ClientDefault" rather than a printer name, so callers
                // must treat that text as a keyword before using the value as a name.
                return FindSetting<string>("DefaultClientPrinter");
            }
        }
        /// <summary>
        /// This setting controls the session printers.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConnection,
            Path = "PrintingPolicies",
            Value = "SessionPrinters",
            Default = new string[]{})]
        public IEnumerable<string> SessionPrinters
        {
            get
            {
                return FindSetting<IEnumerable<string>>("SessionPrinters");
            }
        }
        /// <summary>
        /// This setting specifies the drivers auto-create disallows.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConnection,
            Path = "PrintingPolicies",
            Value = "DriverMappingList",
            Default = new string[]{"Microsoft XPS Document Writer *,Deny;Send to Microsoft OneNote *,Deny", ""})]
        public IEnumerable<string> DriverMappingList
        {
            get
            {
                // The default holds two entries: a semicolon-separated list of "pattern,Deny"
                // rules and an empty string. Callers must cope with the empty second entry.
                return FindSetting<IEnumerable<string>>("DriverMappingList");
            }
        }
        /// <summary>
        /// This setting controls the UPD print mode.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConnection,
            Path = "PrintingPolicies",
            Value = "UPDDriverPreference",
            Default = "EMF;XPS;PCL5c;PCL4;PS")]
        public string UPDDriverPreference
        {
            get
            {
                // The value is a semicolon-separated list with the most preferred mode first; by
                // default EMF is tried first and PS last.
                return FindSetting<string>("UPDDriverPreference");
            }
        }
        /// <summary>
        /// This policy controls whether the generic Universal Print driver is created.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConnection,
            Path = "PrintingPolicies",
            Value = "AutoCreateGenericUPDPrinter",
            Default = false)]
        public bool AutoCreateGenericUPDPrinter
        {
            get
            {
                // The default is false, so the generic printer is only created when a non-zero
                // value is stored.
                return FindSetting<int>("AutoCreateGenericUPDPrinter")!=0;
            }
        }
        /// <summary>
        /// This policy controls whether client printers that are not automatically assigned or autocreated can be connected.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConnection,
            Path = "PrintingPolicies",
            Value = "AllowRetainedRestoredClientPrinters",
            Default = true)]
        public bool AllowRetainedRestoredClientPrinters
        {
            get
            {
                return FindSetting<int>("AllowRetainedRestoredClientPrinters")!=0;
            }
        }
        /// <summary>
        /// This policy controls the way critical faults are handled at runtime.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConnection,
            Path = "PrintingPolicies",
            Value = "ErrorLoggingPreference",
            Default = ErrorLoggingPreferenceEnum.LogErrorsAndWarnings)]
        public ErrorLoggingPreferenceEnum ErrorLoggingPreference
        {
            get
            {
                return FindSetting<ErrorLoggingPreferenceEnum>("ErrorLoggingPreference");
            }
        }
        /// <summary>
        /// This setting controls per session the availability of the generic Universal Print Driver and whether printer objects for all client printers are created on the server or not.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConnection,
            Path = "PrintingPolicies",
            Value = "UniversalPrintingPreviewPreference",
            Default = UniversalPrintingPreviewPreferenceEnum.GenericOffAutoCreatedOff)]
        public UniversalPrintingPreviewPreferenceEnum UniversalPrintingPreviewPreference
        {
            get
            {
                // The four enum values pair a Generic flag with an AutoCreated flag; the default,
                // 0, turns both off.
                return FindSetting<UniversalPrintingPreviewPreferenceEnum>("UniversalPrintingPreviewPreference");
            }
        }
        /// <summary>
        /// This setting controls whether printers are created synchronously during logon.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConnection,
            Path = "PrintingPolicies",
            Value = "SynchronousCreate",
            Default = false)]
        public bool SynchronousCreate
        {
            get
            {
                // The default of false means printers are created without making logon wait for
                // them.
                return FindSetting<int>("SynchronousCreate")!=0;
            }
        }
        /// <summary>
        /// This setting controls resolution that clients may use for printing.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConnection,
            Path = "PrintingPolicies",
            Value = "DPILimit",
            Default = DPILimitEnum.Unlimited)]
        public DPILimitEnum DPILimit
        {
            get
            {
                // Unlimited is 0 rather than a large number, so any code that compares resolutions
                // must check for 0 first.
                return FindSetting<DPILimitEnum>("DPILimit");
            }
        }
        /// <summary>
        /// This setting controls the maximum image compression applied to print jobs.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConnection,
            Path = "PrintingPolicies",
            Value = "ImageCompressionLimit",
            Default = ImageCompressionTypeEnum.LosslessCompression)]
        public ImageCompressionTypeEnum ImageCompressionLimit
        {
            get
            {
                // NoCompression is -1, below the default of 0, so the enum's numeric order does
                // not run from least to most compression in a simple way.
                return FindSetting<ImageCompressionTypeEnum>("ImageCompressionLimit");
            }
        }
        /// <summary>
        /// This setting controls the UPD compression defaults.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConnection,
            Path = "PrintingPolicies",
            Value = "UPDCompressionDefaults",
            Default = "ImageCompression=StandardQuality,HeavyweightCompression=False,ImageCaching=True,FontCaching=True,AllowNonAdminsToModify=False")]
        public string UPDCompressionDefaults
        {
            get
            {
                // The value is one string of comma-separated Name=Value pairs, with True or False
                // for the flags; callers split it on commas and then on '='.
                return FindSetting<string>("UPDCompressionDefaults");
            }
        }
        /// <summary>
        /// This policy controls whether EMF print data is reprocessed for the printer or spooled directly to it.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConnection,
            Path = "PrintingPolicies",
            Value = "EMFProcessingMode",
            Default = EMFProcessingModeTypeEnum.SpoolDirectlyToPrinter)]
        public EMFProcessingModeTypeEnum EMFProcessingMode
        {
            get
            {
                // The default, 0, spools EMF data directly to the printer without reprocessing it.
                return FindSetting<EMFProcessingModeTypeEnum>("EMFProcessingMode");
            }
        }
        /// <summary>
        /// This policy controls whether a pdf printer is created for each session.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConnection,
            Path = "PrintingPolicies",
            Value = "AutoCreatePDFPrinter",
            Default = false)]
        public bool AutoCreatePDFPrinter
        {
            get
            {
                return FindSetting<int>("AutoCreatePDFPrinter")!=0;
            }
        }
        /// <summary>
        /// This setting controls the port that listens to incoming UPS CGP requests.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConfigurationAndPolicy,
            Path = "PrintingPolicies",
            Value = "UpsCgpPort",
            Default = "7229")]
        public string UpsCgpPort
        {
            get
            {
                // Unlike the other port settings, this port is stored and returned as a string,
                // "7229" by default, so callers must parse it.
                return FindSetting<string>("UpsCgpPort");
            }
        }
        /// <summary>
        /// This setting controls the HTTP port that listens to incoming UPS requests.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConfigurationAndPolicy,
            Path = "PrintingPolicies",
            Value = "UpsHttpPort",
            Default = 8080)]
        public int UpsHttpPort
        {
            get
            {
                // The default HTTP port is 8080; the SSL HTTPS port is a separate setting that
                // defaults to 8443.
                return FindSetting<int>("UpsHttpPort");
            }
        }
        /// <summary>
        /// This setting controls the bandwidth limit for UPS print streams.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConnection,
            Path = "PrintingPolicies",
            Value = "UPClientOutputBandwidthLimit",
            Default = 0)]
        public int UpsPrintStreamInputBandwidthLimit
        {
            get
            {
                // The name passed here, UpsPrintStreamInputBandwidthLimit, differs from the
                // attribute's Value, UPClientOutputBandwidthLimit. The attribute's default of 0
                // applies to that Value.
                return FindSetting<int>("UpsPrintStreamInputBandwidthLimit");
            }
        }
        /// <summary>
        /// This setting controls whether and how UPS is enabled.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConfigurationAndPolicy,
            Path = "PrintingPolicies",
            Value = "UpsEnable",
            Default = EnableUPSenum.UpsDisabled)]
        public EnableUPSenum UpsEnable
        {
            get
            {
                // The default, 0, disables UPS completely. The port and SSL settings below still
                // return their defaults either way.
                return FindSetting<EnableUPSenum>("UpsEnable");
            }
        }
        /// <summary>
        /// This policy controls the print servers between which print jobs are load balanced.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConfigurationAndPolicy,
            Path = "PrintingPolicies",
            Value = "LoadBalancedPrintServers",
            Default = new string[]{})]
        public IEnumerable<string> LoadBalancedPrintServers
        {
            get
            {
                // The default is an empty list, meaning no print servers are configured for
                // balancing.
                return FindSetting<IEnumerable<string>>("LoadBalancedPrintServers");
            }
        }
        /// <summary>
        /// This setting controls the threshold after which a failing print server is considered out of service.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConfigurationAndPolicy,
            Path = "PrintingPolicies",
            Value = "PrintServersOutOfServiceThreshold",
            Default = 180)]
        public int PrintServersOutOfServiceThreshold
        {
            get
            {
                // The default threshold is 180. The unit is not given here.
                return FindSetting<int>("PrintServersOutOfServiceThreshold");
            }
        }
        /// <summary>
        /// This policy controls whether UPS uses SSL/TLS for its connections.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConfigurationAndPolicy,
            Path = "PrintingPolicies",
            Value = "UpcSslEnable",
            Default = false)]
        public bool UpcSslEnable
        {
            get
            {
                // The default is false; SslFips, ComplianceMode, ProtocolVersion and CipherSuite
                // are separate settings that are read on their own.
                return FindSetting<int>("UpcSslEnable")!=0;
            }
        }
        /// <summary>
        /// This policy controls whether UPS uses FIPS mode for SSL/TLS.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConfigurationAndPolicy,
            Path = "PrintingPolicies",
            Value = "UpcSslFips",
            Default = false)]
        public bool UpcSslFips
        {
            get
            {
                return FindSetting<int>("UpcSslFips")!=0;
            }
        }
        /// <summary>
        /// This policy controls the cryptographic compliance mode used by UPS.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConfigurationAndPolicy,
            Path = "PrintingPolicies",
            Value = "UpcSslComplianceMode",
            Default = CryptoComplianceModeEnum.OPEN)]
        public CryptoComplianceModeEnum UpcSslComplianceMode
        {
            get
            {
                return FindSetting<CryptoComplianceModeEnum>("UpcSslComplianceMode");
            }
        }
        /// <summary>
        /// This setting controls UPS server and client side TLS protocol version.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConfigurationAndPolicy,
            Path = "PrintingPolicies",
            Value = "UpcSslProtocolVersion",
            Default = SslProtocolVersionEnum.TLS12)]
        public SslProtocolVersionEnum UpcSslProtocolVersion
        {
            get
            {
                // The default is TLS12, value 3, meaning TLS 1.2 or higher. ALL, value 0, allows
                // TLS 1.0 and above.
                return FindSetting<SslProtocolVersionEnum>("UpcSslProtocolVersion");
            }
        }
        /// <summary>
        /// This policy controls the set of SSL/TLS ciphers used by UPS Desktop services.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConfigurationAndPolicy,
            Path = "PrintingPolicies",
            Value = "UpcSslCipherSuite",
            Default = SslCipherSuiteEnum.ALL)]
        public SslCipherSuiteEnum UpcSslCipherSuite
        {
            get
            {
                return FindSetting<SslCipherSuiteEnum>("UpcSslCipherSuite");
            }
        }
        /// <summary>
        /// This setting controls the HTTPS port that listens to incoming SSL UPS requests.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConfigurationAndPolicy,
            Path = "PrintingPolicies",
            Value = "UpcSslHttpsPort",
            Default = 8443)]
        public int UpcSslHttpsPort
        {
            get
            {
                // The default HTTPS port is 8443.
                return FindSetting<int>("UpcSslHttpsPort");
            }
        }
        /// <summary>
        /// This setting controls the port that listens to incoming SSL CGP requests.
        /// </summary>
        [PolicySettingAttribute(Phase = Phase.SessionConfigurationAndPolicy,
            Path = "PrintingPolicies",
            Value = "UpcSslCgpPort",
            Default = 443)]
        public int UpcSslCgpPort
        {
            get
            {
                // The default SSL CGP port is 443, an int, while the plain CGP port is a string.
                return FindSetting<int>("UpcSslCgpPort");
            }
        }
    }
}
