/*
 * Decides whether an alert rule, given by its notification template id, may be turned on by asking
 * FeatureCheck about the licensing features that rule needs, passing the optional per-site check
 * object along.
 */
using Obrotro.Monitor.DataModel;

namespace Obrotro.Monitor.InterService
{
    public static class FeatureCheckHelper
    {
        /// <summary>
        /// Checks whether the rule is enabled based on the licensing feature defined for product.
        /// </summary>
        /// <param name="notificationTemplateId"></param>
        /// <param name="mtFeatureCheck"></param>
        public static bool IsRuleEnabled(string notificationTemplateId, IVirtualSiteFeatureCheck mtFeatureCheck = null)
        {
            // Ids that match no case, including null, fall through the switch and return false.
            var enabled = false;

            switch (notificationTemplateId)
            {
                // Session, machine failure, connection failure, load and average logon rules need
                // only the ProactiveNotifications feature.
                case "SessionsConcurrentCount":
                case "SessionsPeakConnectedCount":
                case "SessionsPeakDisconnectedCount":
                case "FailedDesktopMachineCount":
                case "FailedServerMachineCount":
                case "ConnectionFailuresCount":
                case "ConnectionFailuresRate":
                case "RDSLoadEvaluator":
                case "AverageLogonDuration":
                    enabled = FeatureCheck.CheckCurrentSupport("ProactiveNotifications", mtFeatureCheck);
                    break;
                // Logon duration, ICA round trip and resource usage rules need the
                // ProactiveNotificationsV2 feature instead.
                case "LogonDuration":
                case "IcaRoundtripTime":
                case "IcaRoundtripTimeAverage":
                case "IcaRoundtripTimeSessionCount":
                case "IcaRoundtripTimeSessionPercent":
                case "MemoryUsage":
                case "CpuUsage":
                    enabled = FeatureCheck.CheckCurrentSupport("ProactiveNotificationsV2", mtFeatureCheck);
                    break;
                case "HypervisorHealthCpu":
                case "HypervisorHealthDisk":
                case "HypervisorHealthNetwork":
                case "HypervisorHealthMemory":
                case "HypervisorHealthHostConnection":
                case "HypervisorHealthHostReboot":
                case "HypervisorHealthConnectionUnavailable":
                    // Hypervisor health rules need both features, and && skips the
                    // HypervisorHealth check when ProactiveNotificationsV2 is not supported, so V2
                    // off gives false after one call.
                    enabled = FeatureCheck.CheckCurrentSupport("ProactiveNotificationsV2", mtFeatureCheck)
                           && FeatureCheck.CheckCurrentSupport("HypervisorHealth", mtFeatureCheck);
                    break;
            }

            return enabled;
        }
    }
}
