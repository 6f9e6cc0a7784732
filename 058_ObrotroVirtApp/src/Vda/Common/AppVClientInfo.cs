/*
 * Parses the installed App-V client version and compares it with the caller's version under one of
 * several rules, logging both versions.
 */
using System;
using System.Globalization;
using Microsoft.Win32;
using Obrotro.VirtApp.Studio.PowerShellManager;

namespace Obrotro.VirtApp.Vda.Common
{
    /// <summary>
    /// Whether the App-V client is installed in a version that a caller needs: the client's version is the value
    /// Version of HKLM\SOFTWARE\Microsoft\AppV\Client.
    /// </summary>
    public static class AppVClientInfo
    {
        public const string ClientKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\AppV\\Client";

        public static bool IsAppVClientPresent(Version version, AppVVersionCheckCriteria criteria)
        {
            Version installed;
            // A missing key or value, a non-string value and unparsable text all end here.
            // GetValue gives null for the first three, and ?? turns null into a string that
            // TryParse rejects.
            if (!Version.TryParse(Registry.GetValue(ClientKey, "Version", null) as string ?? string.Empty, out installed))
            {
                Logger.LogMessage("The App-V client is not installed", "IsAppVClientPresent");
                return false;
            }

            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "App-V client {0}, needed {1} ({2})", installed, version, criteria), "IsAppVClientPresent");
            switch (criteria)
            {
                case AppVVersionCheckCriteria.OnlyMajor:
                    return installed.Major == version.Major;
                case AppVVersionCheckCriteria.Exact:
                    return installed == version;
                case AppVVersionCheckCriteria.LesserThan:
                    return installed < version;
                case AppVVersionCheckCriteria.GreaterThan:
                    return installed > version;
                case AppVVersionCheckCriteria.AtLeastSP1:
                    // Needs the same major version and at least the given version. For example,
                    // when 5.1 is needed, 5.2 passes, 6.0 fails on the major version and 5.0 fails
                    // on order.
                    return installed.Major == version.Major && installed >= version;
                default:
                    // Any other criteria value, including one not listed above, means at least the
                    // needed version.
                    return installed >= version;
            }
        }
    }
}
