using Microsoft.Win32;
using System;

namespace Obrotro.Console.Common
{
    public static class SessionLoggingIdHelper
    {
        #region Private Fields

        /// <summary>
        /// RegistryValueName of log transaction Id
        /// </summary>
        private const string LogTransactionIdRegistryValueName = "LogTransactionId";

        /// <summary>
        /// RegistryKey path
        /// </summary>
        private const string StudioPoolRegistryPath = @"SOFTWARE\Obrotro\StudioPool";

        #endregion Private Fields

        #region Public Properties

        /// <summary>
        /// LogTransactionId
        /// </summary>
        public static Guid SessionLoggingId { get; private set; } = Guid.Empty;

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Update sessionLoggingId from registry
        /// </summary>
        /// <param name="logger">Logger for log</param>
        public static void UpdateSessionLoggingId(ICommonLog logger)
        {
            try
            {
                // A fresh id is set first, so a failed read still leaves a non-empty id, which the
                // catch logs.
                SessionLoggingId = Guid.NewGuid(); //Initial id with a non-empty id
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(StudioPoolRegistryPath))
                {
                    // The value must be text the Guid constructor accepts. A missing key or value,
                    // or malformed text, ends in the catch and keeps the fresh id.
                    SessionLoggingId = new Guid(rk.GetValue(LogTransactionIdRegistryValueName).ToString());
                    logger.TraceMsg("Read session logging id successfully : {0}", SessionLoggingId);
                }
            }
            catch (Exception ex)
            {
                // Log a new id if can't fetch from registry
                logger.TraceErr("Fail to update session logging id from registry : {0} , use a new guid {1} instead.", ex.Message, SessionLoggingId);
            }
        }
        #endregion Public Methods
    }
}
