/*
 * Keeps installer analytics settings as values under one registry key. These are an
 * experience-metrics flag that defaults to 1, a machine id computed once and then reused, and
 * write-once key/value pairs that IsMatch compares against. DeleteRegSettings removes the known
 * values first and then the whole key tree.
 */
using System;
using Microsoft.Win32;

namespace Obrotro.MetaInstaller.Analytics
{
    public static class RegSettings
    {
        public const string MetaInstallerRegistryKey = @"Software\Obrotro\MetaInstall";

        public const string MachineIdKey = "MachineID";
        public const string MacKey = "Mac";
        public const string VdaEnvironmentKey = "VdaEnvironment";
        private const string SystemIdKey = "SMBIOSID";
        private const string SendExperienceMetricsIdKey = "SendExperienceMetrics";

        /// <summary>
        /// Returns 1 when the value is absent. A stored value that is not a boxed int fails the
        /// cast, and that case also returns 1.
        /// </summary>
        public static int GetSendExperienceMetrics(){
            var res = 1;
            var regValue = RegistryUtilities.GetRegValue(MetaInstallerRegistryKey, SendExperienceMetricsIdKey);
            try
            {
                res = (int)(regValue ?? 1);
            } catch(Exception){}
            return res;
        }

        public static void SetSendExperienceMetrics(int val = 1)
        {
            RegistryUtilities.SetRegValue(MetaInstallerRegistryKey, SendExperienceMetricsIdKey, val, RegistryValueKind.DWord);
        }

        public static void DeleteRegSettings()
        {
            RegistryUtilities.DeleteRegValue(MetaInstallerRegistryKey, SendExperienceMetricsIdKey);
            RegistryUtilities.DeleteRegValue(MetaInstallerRegistryKey, MachineIdKey);
            RegistryUtilities.DeleteRegValue(MetaInstallerRegistryKey, VdaEnvironmentKey);
            RegistryUtilities.DeleteRegValue(MetaInstallerRegistryKey, MacKey);
            try
            {
                // DeleteSubKeyTree throws ArgumentException when the key does not exist; that case
                // is ignored, and any other failure is only logged.
                Registry.LocalMachine.DeleteSubKeyTree(MetaInstallerRegistryKey);
            }
            catch (ArgumentException){} // no such key?
            catch(Exception ex)
            {
                Log.TraceException(ex);
            }
        }

        /// <summary>
        /// The id is computed only when none is stored. The MAC-derived GUID is formatted "D" (36
        /// characters with hyphens) and saved. Later calls return the stored string, so the id
        /// stays the same even if the MAC changes.
        /// </summary>
        public static string GetRegisterMachineId()
        {
            var machineid = "";
            if (RegistryUtilities.CheckRegKeyRegValueExists(MetaInstallerRegistryKey, MachineIdKey))
            {
                return (string)RegistryUtilities.GetRegValue(MetaInstallerRegistryKey, MachineIdKey);
            }
            machineid = EnvironmentTools.GetMacMachineId(CoreUtilities.GetMacAddress()).ToString("D");           
            RegistryUtilities.SetRegValue(MetaInstallerRegistryKey, MachineIdKey, machineid, RegistryValueKind.String);
            return machineid;
        }

        /// <summary>
        /// The comparison ignores case. The method returns bydefault (true unless a value is
        /// passed) when either argument is empty or when nothing is stored under key.
        /// </summary>
        public static bool IsMatch(string key, string value, bool bydefault = true)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(value))
            {
                return bydefault;
            }
            if (RegistryUtilities.CheckRegKeyRegValueExists(MetaInstallerRegistryKey, key))
            {
                return (RegistryUtilities.GetRegValue(MetaInstallerRegistryKey, key) as string).Equals(value, StringComparison.OrdinalIgnoreCase);
            }
            return bydefault;
        }

        /// <summary>
        /// Write-once: an existing value is never overwritten, and empty arguments are ignored.
        /// Write failures are logged rather than thrown.
        /// </summary>
        public static void Register(string key, string value)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(value))
            {
                return;
            }
            if (!RegistryUtilities.CheckRegKeyRegValueExists(MetaInstallerRegistryKey, key))
            {
                try
                {
                    RegistryUtilities.SetRegValue(MetaInstallerRegistryKey, key, value, RegistryValueKind.String);
                }
                catch (Exception ex)
                {
                    Log.TraceErr("Register({0},{1}) failed:{2}", key, value, ex.Message);
                }
            }
        }
    }
}
