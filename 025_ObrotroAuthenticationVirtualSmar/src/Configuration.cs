/*
 * Reads the agent's machine policy from HKEY_LOCAL_MACHINE and turns missing, malformed or
 * out-of-range values into usable defaults. Boolean and string settings go through ResilientRead,
 * which polls the key for about ten seconds before throwing. Each public reader catches that
 * exception and falls back to its default, so a missing value delays the caller but does not fail
 * it. The sync interval settings use ReadInt instead, which does not retry, and then
 * ProcessRawSyncIntervalMinutes hands back a min no greater than max, each within 1 to 50.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Obrotro.Authentication.UserCredentialServices.Tracing;
using Microsoft.Win32;

namespace Obrotro.Authentication.VirtualSmartcard.Agent
{
    public class Configuration
    {
        /// <summary>
        /// With 500 ms between attempts, ResilientRead makes about twenty attempts before this
        /// limit is passed.
        /// </summary>
        static readonly TimeSpan RegistryRetryTimeout = TimeSpan.FromSeconds(10);
        static readonly TimeSpan RegistryRetryInterval = TimeSpan.FromMilliseconds(500);

        public const string VirtualSmartcardHive = @"Software\Policies\Obrotro\Authentication\VirtualSmartcard";
        public const string VirtualSmartcardEnabled = "Enabled";
        public const string VirtualSmartcardConsentScope = "ConsentScope";
        public const string VirtualSmartcardConsentTimeout = "ConsentTimeout";
        public const string VirtualSmartcardDisconnectOnLock = "DisconnectOnLock";
        public const string VirtualSmartcardMinSyncIntervalMinutes = "MinimumSyncIntervalMinutes";
        public const string VirtualSmartcardMaxSyncIntervalMinutes = "MaximumSyncIntervalMinutes";

        /// <summary>
        /// Fallbacks that SantizeSyncInterval uses when a raw interval is missing, zero or
        /// negative.
        /// </summary>
        public const int DefaultMinSyncIntervalMinutes = 5;
        public const int DefaultMaxSyncIntervalMinutes = 10;
        public const int AbsoluteMaxSyncIntervalMinutes = 50; // Uba Vp timeout is 1 hour so we use 50 mins here to guarantee we don't expire in cache

        /// <summary>
        /// ReadConsentScope parses these member names case-insensitively from the registry string,
        /// so renaming a member changes which policy values are accepted.
        /// </summary>
        public enum ConsentScope
        {
            NoConsentRequired,
            PerProcess,
            PerSession
        };

        /// <summary>
        /// Both raw values are read once with no retry. A missing key, a missing value or a
        /// non-DWORD value arrives here as null and takes the default.
        /// </summary>
        public static void GetSyncIntervalMinutes(out int min, out int max)
        {
            var rawMin = ReadInt(VirtualSmartcardHive, VirtualSmartcardMinSyncIntervalMinutes);
            var rawMax = ReadInt(VirtualSmartcardHive, VirtualSmartcardMaxSyncIntervalMinutes);
            ProcessRawSyncIntervalMinutes(rawMin, rawMax, out min, out max);

            Logging.TraceInformation("Configuration::GetSyncIntervalMinutes [min:{0}] [max:{1}]", min, max);
        }

        /// <summary>
        /// Example: rawMin 20 and rawMax null give 20 and 10; min is then above max with rawMin
        /// present, so max becomes 20. rawMin null and rawMax 3 give 5 and 3, so min drops to 3.
        /// rawMin 90 and rawMax 90 both clamp to 50.
        /// </summary>
        public static void ProcessRawSyncIntervalMinutes(int? rawMin, int? rawMax, out int min, out int max)
        {
            min = SantizeSyncInterval(rawMin, DefaultMinSyncIntervalMinutes);
            max = SantizeSyncInterval(rawMax, DefaultMaxSyncIntervalMinutes);

            // max must be greater than or equal to min
            if (min > max)
            {
                // HasValue is true even when the raw minimum was out of range and got replaced.
                // For example, rawMin -1 with rawMax 3 gives min 5, and then max is lifted to 5.
                if (rawMin.HasValue)
                {
                    max = min; // rawMin was set raw so give it a higher priority than max by pushing the max out to meet it
                }
                else
                {
                    min = max; // rawMin was not set raw so give priority to the raw max setting by pushing the min up to meet it
                }
            }
        }

        /// <summary>
        /// Null, zero and negative values take defaultValue, and anything at or above 50 becomes
        /// 50. For example, 0 becomes the default, 90 becomes 50 and 49 stays 49.
        /// </summary>
        private static int SantizeSyncInterval(int? value, int defaultValue)
        {
            var sanitised = value ?? defaultValue;

            sanitised = sanitised > 0 ? sanitised : defaultValue;
            sanitised = sanitised < AbsoluteMaxSyncIntervalMinutes ? sanitised : AbsoluteMaxSyncIntervalMinutes;

            return sanitised;
        }

        public static bool IsVirtualSmartcardEnabled()
        {
            var result = ReadBool(VirtualSmartcardHive, VirtualSmartcardEnabled, false);

            Logging.TraceInformation("Configuration::IsVirtualSmartcardEnabled [{0}]", result);
            return result;
        }

        /// <summary>
        /// Returns -1 when the value is missing, times out or is not a string, because the fallback
        /// text is still parsed below. Returns 0 when the stored text is not an integer, because
        /// TryParse leaves consentTimeout at 0.
        /// </summary>
        public static int ReadConsentTimeoutSeconds()
        {
            var result = "-1";
            try
            {
                result = (string)ResilientRead(VirtualSmartcardHive, VirtualSmartcardConsentTimeout);
            }
            catch (Exception e)
            {
                Logging.TraceError("Error reading VirtualSmartcardConsentTimeout [{0}]", e.Message);
            }

            int consentTimeout;
            if (!int.TryParse(result, out consentTimeout))
            {
                Logging.TraceError("Error parsing Obrotro.Authentication.VirtualSmartcard.ConsentTimeout time: [{0}]", result);
            }

            Logging.TraceInformation("Configuration::ReadConsentTimeout [{0}]", consentTimeout);
            return consentTimeout;
        }

        public static ConsentScope ReadConsentScope()
        {
            // PerProcess is kept when the value is missing, is not a string, or names no
            // ConsentScope member.
            var result = ConsentScope.PerProcess;

            string readResult = null;
            try
            {
                readResult = (string)ResilientRead(VirtualSmartcardHive, VirtualSmartcardConsentScope);
            }
            catch (Exception e)
            {
                Logging.TraceError("Error reading VirtualSmartcardConsentScope [{0}]", e.Message);
            }

            if (readResult != null)
            {
                try
                {
                    result = (ConsentScope)Enum.Parse(typeof(ConsentScope), readResult, true);
                }
                catch (Exception)
                {
                    Logging.TraceError("Error parsing Obrotro.Authentication.VirtualSmartcard.PromptUserForConsent value: [{0}]", readResult);
                }
            }

            Logging.TraceInformation("Configuration::ReadConsentScope [{0}]", result);
            return result;
        }

        public static bool IsVirtualSmartcardDisconnectOnLock()
        {
            var result = ReadBool(VirtualSmartcardHive, VirtualSmartcardDisconnectOnLock, false);

            Logging.TraceInformation("Configuration::IsVirtualSmartcardDisconnectOnLock [{0}]", result);
            return result;
        }

        /// <summary>
        /// Expects a DWORD. The unboxing cast throws for a string or any other type, and that is
        /// caught like a timeout so defaultValue is returned. Any nonzero DWORD is true.
        /// </summary>
        private static bool ReadBool(string hive, string valueName, bool defaultValue)
        {
            var result = defaultValue;
            try
            {
                result = (int)ResilientRead(hive, valueName) != 0;
            }
            catch (Exception e)
            {
                Logging.TraceError("Error reading [{0}] error [{1}]", valueName, e.Message);
            }
            return result;
        }

        /// <summary>
        /// Read the specific registry value. Retries if value is not available.
        /// </summary>
        private static object ResilientRead(string keyName, string valueName)
        {
            // The base key is opened once for all attempts, while the subkey is reopened on each
            // pass so a key created during the wait is seen.
            using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            {
                var stopwatch = new Stopwatch();
                stopwatch.Start();
                while (true)
                {
                    using (var key = localMachine.OpenSubKey(keyName, false))
                    {
                        var value = key?.GetValue(valueName);
                        if (value != null)
                        {
                            return value;
                        }
                    }

                    // The elapsed time is checked after the read, so at least one attempt is
                    // always made. The thrown exception is what the public readers catch in order
                    // to fall back to their defaults.
                    if (stopwatch.Elapsed > RegistryRetryTimeout)
                    {
                        throw new Exception($"ResilientRead: Registry read failed for {RegistryRetryTimeout}");
                    }

                    Logging.TraceWarning("ResilientRead: Couldn't read [{0}] - retrying in {1}", valueName, RegistryRetryInterval);
                    Thread.Sleep(RegistryRetryInterval);
                }
            }
        }

        /// <summary>
        /// Makes a single attempt with no retry. Any failure, including a value that is not a
        /// DWORD, is traced and turned into null so the caller uses its default.
        /// </summary>
        private static int? ReadInt(string keyName, string valueName)
        {
            try
            {
                using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                {
                    using (var key = localMachine.OpenSubKey(keyName))
                    {
                        return (int?)key?.GetValue(valueName);
                    }
                }
            }
            catch (Exception exception)
            {
                Logging.TraceError("Error reading int from {0} {1}", keyName, exception);
                return null;
            }
        }
    }
}
