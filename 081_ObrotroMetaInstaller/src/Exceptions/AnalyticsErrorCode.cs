namespace Obrotro.MetaInstaller.Exceptions
{
    /// <summary>
    /// Enumeration of Error codes returned by id_webapi
    /// </summary>
    public enum AnalyticsErrorCode
    {
        /// <summary>
        /// Zero means no error. The three error codes below, 17, 33 and 65, each use a different
        /// bit above the low bit.
        /// </summary>
        Success = 0,
        SessionMismatch = 0x11,
        ConversionFailed = 0x21,
        UploadFailed = 0x41
    }
}
