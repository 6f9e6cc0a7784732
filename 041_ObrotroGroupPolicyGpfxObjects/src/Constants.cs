using System.Linq;
using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.GroupPolicy.GpfxObjects
{
    /// <summary>
    /// ENUM describing the auto-create allowed values of printers
    /// </summary>
    public enum AutoCreateClientPrintersEnum
    {
        /// <summary>
        /// The values from 0 to 3 are stored in policy, so renumbering them would change what
        /// existing policies mean. The default is All.
        /// </summary>
        None = 0, /// No printers autocreated
        DefaultOnly = 1, /// Only the Default
        LocalOnly = 2, /// Only Local
        All = 3, /// All printers. Default
    }
    /// <summary>
    /// ENUM describing the naming conventions that the servers expects client
    /// printers to have.
    /// </summary>
    public enum ClientPrinterNamesEnum
    {
        /// <summary>
        /// Resources are named using the standard naming convention.
        /// </summary>
        StandardPrinterNames = 0,


        /// <summary>
        /// Resources are named using the legacy naming convention.
        /// </summary>
        LegacyPrinterNames = 1,
    }
    /// <summary>
    /// This policy controls whether printer properties retained on server or client.
    /// </summary>

    public enum RetainPrinterPropertiesEnum
    {
        /// <summary>
        /// Client print driver retains printer properties.
        /// </summary>
        OnClient = 0,
        /// <summary>
        /// Data store or default printer properties retain printer properties.
        /// </summary>
        OnHost = 1,
        /// <summary>
        /// Printer properties are taken from client driver if installed otherwise data store is used.
        /// </summary>
        FallbackToHost = 2,
        /// <summary>
        /// Printer properties are not retained.
        /// </summary>
        DoNotRetain = 3,
    }
    /// <summary>
    /// This policy controls whether the Universal Print driver is used to connect to client printers.
    /// </summary>
    public enum UPDUsageEnum
    {
        /// <summary>
        /// The UPD is not used, even if it is installed.
        /// </summary>
        NoUPD = 0,
        /// <summary>
        /// The UPD is the only driver used when the client attaches to the session.
        /// </summary>
        UPDOnly = 1,
        /// <summary>
        /// The UPD is used when a native client driver has not been installed.
        /// </summary>
        FallbackToUPD = 2,
        /// <summary>
        /// Fall back to the legacy printer drivers in the event the UPD does not work.
        /// </summary>
        FallbackToStandard = 3,
    }
    /// <summary>
    /// This setting controls per session the availability of the generic Universal Print Driver and whether printer objects for all client printers are created on the server or not.
    /// </summary>
    public enum UniversalPrintingPreviewPreferenceEnum
    {
        /// <summary>
        /// Generic Off-Auto-Created off
        /// </summary>
        GenericOffAutoCreatedOff = 0,
        /// <summary>
        /// Generic Off-Auto-Created On
        /// </summary>
        GenericOffAutoCreatedOn = 1,
        /// <summary>
        /// Generic On-Auto-Created Off
        /// </summary>
        GenericOnAutoCreatedOff = 2,
        /// <summary>
        /// Generic On-Auto-Created On
        /// </summary>
        GenericOnAutoCreatedOn = 3,
    }
    /// <summary>
    /// This setting controls resolution that clients may use for printing.
    /// </summary>
    public enum DPILimitEnum
    {
        /// <summary>
        /// Each value equals its DPI, except Unlimited, which is 0. Because of that, the member
        /// order does not match numeric order.
        /// </summary>
        Draft = 150, ///  150
        LowResolution = 300, ///  300
        MediumResolution = 600, ///  600
        HighResolution = 1200, ///  1200
        Unlimited = 0, ///  Unlimited
    }
    /// <summary>
    /// This setting controls the maximum image compression applied to print jobs.
    /// </summary>
    public enum ImageCompressionTypeEnum
    {
        /// <summary>
        /// -1 sits below the default Lossless (0), and the compression levels rise from 1 to 3.
        /// </summary>
        NoCompression = -1, ///No image adaption
        LosslessCompression = 0, ///Lossless compression. Default
        MinimumCompression = 1, ///Minimum compression
        MediumCompression = 2, ///Medium compression
        MaximumCompression = 3, ///Maximum compression
    }
    /// <summary>
    /// This policy controls whether EMF print data is reprocessed for the printer or spooled directly to it.
    /// </summary>
    public enum EMFProcessingModeTypeEnum
    {
        /// <summary>
        /// The values are written in reverse order on purpose: 0, the default, spools directly.
        /// </summary>
        ReprocessEMFsForPrinter = 1, ///Reprocess EMF data for the printer
        SpoolDirectlyToPrinter = 0, ///Spool directly to the printer
    }
    /// <summary>
    /// This setting controls whether and how UPS is enabled.
    /// </summary>
    
    public enum EnableUPSenum
    {
        /// <summary>
        /// 0 is the default and means UPS is fully off. 1 falls back when UPS fails, and 2 allows
        /// no fallback.
        /// </summary>
        UpsDisabled = 0, ///UPS completely disabled
        UpsEnabledWithFallback = 1,///UPS enabled, with fallback
        UpsOnlyEnabled = 2, ///UPS enabled, no fall back
    }
    /// <summary>
    /// This policy controls the way critical faults are handled at runtime.
    /// </summary>
    public enum ErrorLoggingPreferenceEnum
    {
        /// <summary>
        /// The values are not in order of how much is logged: 2 turns logging off, and 1, errors
        /// plus warnings, is the default.
        /// </summary>
        LogErrorsOnly = 0, ///Log Only Errors
        LogErrorsAndWarnings = 1, ///Log Both Errors and Warnings. Default
        DoNotLog = 2, ///Does not Create Log File
    }
    /// <summary>
    /// This setting controls the set of SSL/TLS ciphers used by UPS Desktop services.
    /// </summary>
    public enum SslCipherSuiteEnum
    {
        ALL = 0, ///Cipher Suite for the All configuration
        COM = 1, ///Cipher Suite for the Commercial 
        GOV = 2, ///Cipher Suite for the Government 
    }
    /// <summary>
    /// This setting controls the cryptographic compliance mode used by UPS Desktop services.
    /// </summary>
    public enum CryptoComplianceModeEnum
    {
        /// <summary>
        /// SP800_52 is 1 and selects the restricted compliance mode. OPEN, 0, is the default.
        /// </summary>
        OPEN = 0, ///for use without conformance to SP800-52
        SP800_52 = 1, ///for use with conformance to SP800-52
    }
    /// <summary>
    /// This setting controls UPS server and client side TLS protocol version.
    /// </summary>
    public enum SslProtocolVersionEnum
    {
        /// <summary>
        /// Both ALL (0) and TLS12 (3) mean "or higher", while TLS1 and TLS11 each mean exactly that
        /// version.
        /// </summary>
        ALL = 0, ///use TLS 1.0 or higher
        TLS1 = 1, ///use TLS 1.0
        TLS11 = 2, ///use TLS 1.1
        TLS12 = 3, ///use TLS 1.2 or higher
    }

}
