/*
 * Forwards each IMonitorFeatureCheck call, with its arguments unchanged, to the matching static
 * method on FeatureCheck and returns that result; the class holds no state of its own.
 */
using System;

namespace Obrotro.Monitor.InterService
{
    public class MonitorFeatureCheck : IMonitorFeatureCheck
    {
        public bool FeatureEnabled(string featureName, IVirtualSiteFeatureCheck mtFeatureCheck, string customerId)
        {
            // Nothing is cached in this class, so every call goes to FeatureCheck again with the
            // given feature name, site check and customer id.
            return FeatureCheck.CheckCurrentSupport(featureName, mtFeatureCheck, customerId);
        }

        public Guid GetSiteId(IVirtualSiteFeatureCheck mtFeatureCheck)
        {
            return FeatureCheck.GetSiteId(mtFeatureCheck);
        }

        public string GetSiteName(IVirtualSiteFeatureCheck mtFeatureCheck)
        {
            return FeatureCheck.GetSiteName(mtFeatureCheck);
        }

        public string GetSiteVersion(IVirtualSiteFeatureCheck mtFeatureCheck)
        {
            return FeatureCheck.GetSiteVersion(mtFeatureCheck);
        }
    }
}
