/*
 * Produces the key that AnalyticsServiceHelper puts in the Authorization header for a target and
 * site.
 */
using Obrotro.Monitor.Logic;

namespace Obrotro.Monitor.Repository.Helpers
{
    public interface IServiceKeyGenerator
    {
        string GenerateServiceKey(string target, MonitorVirtualSiteContextBase monitorVirtualSiteContext);
    }
}
