/*
 * Reports facts about the machine. MachineId reads a GUID string from the registry and, when none
 * is stored, creates one and writes it back, so later reads return the same value. OSBit is a
 * plain settable static with no detection of its own. OSVersion returns the runtime's operating
 * system description.
 */
using System;
using Microsoft.Win32;


namespace Obrotro.MSILogAnalyzer
{
    /// <summary>
    /// Summary description for EnvironmentInfo.
    /// </summary>
    public static class EnvironmentInfo
    {
        private const string MetaInstallerRegistryKey = @"SOFTWARE\Obrotro\MetaInstall";
        private const string MachineIdKey = "MachineID";
        private const string SendExperienceMetricsIdKey = "SendExperienceMetrics";

        private static int _osbit;

        public static string MachineId
        {
            get
            {
                // The registry value is returned as is, whenever it exists.
                if (RegistryUtilities.CheckRegKeyRegValueExists(MetaInstallerRegistryKey, MachineIdKey) == true)
                {
                    return (string) RegistryUtilities.GetRegValue(MetaInstallerRegistryKey, MachineIdKey);
                }

                // Hostname could be kind of unique - but won't be nice to hash it for privacy

                var guid = Guid.NewGuid();
                // Format "D" gives 32 hex digits in hyphenated 8-4-4-4-12 groups. The stored text
                // and the returned text come from the same Guid, so the first call and every later
                // call agree.
                RegistryUtilities.SetRegValue(MetaInstallerRegistryKey, MachineIdKey, guid.ToString("D"), RegistryValueKind.String);
                return guid.ToString("D");
            }
        }


        internal enum ProcessorArchitecture
        {
            x86 = 0,
            IA64 = 6,
            x64 = 9,
            Unknown = 65535
        }


        public static int OSBit
        {
            get { return _osbit; }
            set { _osbit = value; }
        }

        public static string OSVersion
        {
            get
            {
                return Environment.OSVersion.ToString();
            }
        }
    }
}
