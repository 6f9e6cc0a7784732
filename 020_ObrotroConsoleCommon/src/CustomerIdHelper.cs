/*
 * Holds a process-wide customer id read from a value under a local-machine registry key.
 * UpdateCustomerId must run before CustomerId holds a registry value, and callers may also set
 * CustomerId directly.
 */
using Microsoft.Win32;
using System;

namespace Obrotro.Console.Common
{
    public static class CustomerIdHelper
    {
        #region Private Fields

        /// <summary>
        /// RegistryValueName of customer Id
        /// </summary>
        private const string CustomerIdRegistryValueName = "CustomerId";

        /// <summary>
        /// RegistryKey path
        /// </summary>
        private const string StudioPoolRegistryPath = @"SOFTWARE\Obrotro\StudioPool";

        #endregion Private Fields

        #region Public Properties

        /// <summary>
        /// CustomerId
        /// </summary>
        public static string CustomerId { get; set; }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Update customerId from registry
        /// </summary>
        /// <param name="logger">Logger for log</param>
        public static void UpdateCustomerId(ICommonLog logger)
        {
            try
            {
                // Cleared first so that any failure below leaves CustomerId empty rather than
                // holding an earlier value.
                CustomerId = string.Empty;
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(StudioPoolRegistryPath))
                {
                    // If the key or the value is missing, OpenSubKey or GetValue yields null and
                    // this line throws, which the catch only logs.
                    CustomerId = rk.GetValue(CustomerIdRegistryValueName).ToString();
                    logger.TraceMsg("Read customer id successfully : {0}", CustomerId);
                }
            }
            catch (Exception ex)
            {
                logger.TraceErr("Failed to read customer id: {0}", ex.Message);
            }
        }

        #endregion Public Methods
    }
}
