/*
 * Holds the hypervisor-health system alert names and small helpers that test, filter and
 * HTML-encode alert data.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.Logic;
using Microsoft.Win32;

namespace Obrotro.Monitor.Common
{
    public class Utils
    {
        public const string HypervisorHealth = "HypervisorHealth";
        public const string MonitorToggleRegPath = "Software\\Obrotro\\Monitor\\Service";

        /// <summary>
        /// Its only key equals HypervisorHealth, and its values repeat the seven names in
        /// allSystemAlerts, so a change to one list needs the same change to the other.
        /// </summary>
        public static IDictionary<string, Collection<string> > systemAlertCategories = new Dictionary<string, Collection<string>>() { 
            { "HypervisorHealth", 
                new Collection<string>() { 
                    "HypervisorHealthCpu", 
                    "HypervisorHealthDisk", 
                    "HypervisorHealthMemory", 
                    "HypervisorHealthNetwork", 
                    "HypervisorHealthHostConnection", 
                    "HypervisorHealthHostReboot", 
                    "HypervisorHealthConnectionUnavailable"
                } 
              }
        };

        public static Collection<string> allSystemAlerts = new Collection<string>() { 
            "HypervisorHealthCpu", 
            "HypervisorHealthDisk", 
            "HypervisorHealthMemory", 
            "HypervisorHealthNetwork", 
            "HypervisorHealthHostConnection", 
            "HypervisorHealthHostReboot", 
            "HypervisorHealthConnectionUnavailable"
        };

        public static bool HypervisorMonitoringRegKeyToggle { get; set; }

        /// <summary>
        /// Exact, case-sensitive match against allSystemAlerts. A null or unknown condition returns
        /// false.
        /// </summary>
        public static bool isConditionSystemAlert(string condition)
        {
            if(allSystemAlerts.Contains(condition))
            {
                return true;
            }
                return false;
        }

        public static Collection<string> GetSystemAlertsExclusionList(string excludeSystemAlerts, bool featureToggle)
        {
            // The string's content is never checked: ("x", true) gives a new empty collection,
            // while (null, true) or ("x", false) returns the shared allSystemAlerts instance
            // itself.
            if (excludeSystemAlerts != null && featureToggle)
            {
                return new Collection<string>();
            }

            return allSystemAlerts;
        }

        public static string SanitizeAlertMessage(string message)
        {
            // Encodes HTML markup characters, so "<b>" becomes "&lt;b&gt;".
            return WebUtility.HtmlEncode(message);
        }
    }
}
