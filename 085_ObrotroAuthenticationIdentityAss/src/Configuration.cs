/*
 * Reads two machine-wide registry settings for virtual smart cards. The first is whether the
 * feature is enabled, which is polled until the value appears or about ten seconds pass and falls
 * back to false on any failure. The second is the trusted agent location, read once from a plugin
 * key.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Obrotro.Authentication.UserCredentialServices.Tracing;
using Microsoft.Win32;

namespace Obrotro.Authentication.IdentityAssertion
{
    public class Configuration
    {
        /// <summary>
        /// With a 10 second limit and a 500 millisecond pause between attempts, the flag is read
        /// roughly twenty times before giving up.
        /// </summary>
        private static readonly TimeSpan RegistryRetryTimeout = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan RegistryRetryInterval = TimeSpan.FromMilliseconds(500);
        
        private const string VirtualSmartcardHive = @"Software\Policies\Obrotro\Authentication\VirtualSmartcard";     
        private const string VirtualSmartcardEnabled = "Enabled";
        private const string PluginRegistryHive = @"SOFTWARE\Obrotro\VirtualDesktopAgent\Plugins\LogonCspVdaPlugin";
        private const string TrustedAgentValue = "TrustedSmartCardAgent";

        public static bool IsVirtualSmartcardEnabled()
        {
            // Stays false when the value never appears or any step throws, because every exception
            // is caught below.
            var result = false;
            
            try
            {
                using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                {
                    var sw = new Stopwatch();
                    sw.Start();
                    // A missing key (hiveKey is null) and a missing value both lead to another
                    // attempt rather than an immediate answer.
                    while (true)
                    {
                        using (var hiveKey = localMachine.OpenSubKey(VirtualSmartcardHive, false))
                        {
                            var value = hiveKey?.GetValue(VirtualSmartcardEnabled);
                            if (value != null)
                            {
                                // The value is treated as a DWORD, where any non-zero number means
                                // enabled. A value of another type throws InvalidCastException
                                // before the assignment, so the result remains false.
                                result = (int) value != 0;
                                break;
                            }
                        }
                        
                        // The timeout is checked after a read, so at least one read always
                        // happens. Going past the limit throws into the catch below, which logs
                        // the error and returns false.
                        if(sw.Elapsed > RegistryRetryTimeout)
                            throw new Exception($"Couldn't read Enabled flag for {RegistryRetryTimeout}");
                        
                        SecurityLoggingBase<CdfModule>.TraceWarning("Couldn't read Enabled flag - retrying in {0}",RegistryRetryInterval );
                        Thread.Sleep(RegistryRetryInterval);
                    }
                }
            }
            catch (Exception e)
            {
                SecurityLoggingBase<CdfModule>.TraceError("Error reading Enabled flag [{0}]", e.Message);
            }
            
            SecurityLoggingBase<CdfModule>.TraceInformation("Configuration::IsVirtualSmartcardEnabled [{0}]", result);

            return result;
        }

        public static string VirtualSmartcardAgentLocation()
        {
            // Opens the plugin key under HKLM and returns the TrustedSmartCardAgent value cast to
            // a string.
            return (string) Registry.LocalMachine.OpenSubKey(PluginRegistryHive).GetValue(TrustedAgentValue);
        }
    }
}
