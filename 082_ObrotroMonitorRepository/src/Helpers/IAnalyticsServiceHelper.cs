/*
 * Contract for the per-site data-sending check and the disconnect notice, implemented by
 * AnalyticsServiceHelper.
 */
using Obrotro.Monitor.Logic;

namespace Obrotro.Monitor.Repository.Helpers
{
    public interface IAnalyticsServiceHelper
    {
        bool IsDataSendingEnabled(MonitorVirtualSiteContextBase virtualSiteContext);
        void SendConfigDeletionState(MonitorVirtualSiteContextBase virtualSiteContext);
    }
}
