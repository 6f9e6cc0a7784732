/*
 * Reads, writes and deletes two values under the installer's registry key. Registry names ignore
 * case, so this is the same key EnvironmentInfo uses. The metrics flag defaults to 1 and is
 * written as a DWORD. GetMachineId returns null when no ID is stored and, unlike
 * EnvironmentInfo.MachineId, never creates one.
 */
using System;
using Microsoft.Win32;

namespace Obrotro.MSILogAnalyzer
{
    /// <summary>
    /// Summary description for RegSettings.
    /// </summary>
    public static class RegSettings
    {
        /// <summary>
        /// Meta Installer registry key
        /// Holds the settings for the meta installer
        /// </summary>
        private const string MetaInstallerRegistryKey = @"Software\Obrotro\MetaInstall";
        private const string MachineIdKey = "MachineID";
        private const string SendExperienceMetricsIdKey = "SendExperienceMetrics";


        public static int GetSendExperienceMetrics()
        {
            int retVal = 1;
            var value = RegistryUtilities.GetRegValue(MetaInstallerRegistryKey, SendExperienceMetricsIdKey);
            try
            {
                // For example, a stored DWORD 0 gives 0. A missing value gives null and so 1. A
                // value stored as a string cannot be unboxed to int, so the cast throws and 1 is
                // kept.
                retVal = (int) (value ?? 1);
            }
            catch (Exception)
            {
            }
            return retVal;
        }

        public static void SetSendExperienceMetrics(int val = 1)
        {
            // Called with no argument, it writes 1.
            RegistryUtilities.SetRegValue(MetaInstallerRegistryKey, SendExperienceMetricsIdKey, val, RegistryValueKind.DWord);
        }

        public static void DeleteRegSettings()
        {
            // Removes both values but leaves the key itself in place.
            RegistryUtilities.DeleteRegValue(MetaInstallerRegistryKey, SendExperienceMetricsIdKey);
            RegistryUtilities.DeleteRegValue(MetaInstallerRegistryKey, MachineIdKey);
        }

        public static string GetMachineId()
        {
            string machineid = null;

            if (RegistryUtilities.CheckRegKeyRegValueExists(MetaInstallerRegistryKey, MachineIdKey) == true)
            {
                machineid = (string)RegistryUtilities.GetRegValue(MetaInstallerRegistryKey, MachineIdKey);
            }

            return machineid;
        }
    }
}
