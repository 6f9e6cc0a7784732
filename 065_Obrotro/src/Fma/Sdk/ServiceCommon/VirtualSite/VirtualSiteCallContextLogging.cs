/*
 * Extends IFmaLog so log entries carry the virtual site id fetched from VirtualSiteContext.
 */
namespace Obrotro.Fma.Sdk.ServiceCommon.VirtualSite
{
    using Utilities.Logging;

    public static class VirtualSiteCallContextLogging
    {
        public static IFmaLog WithVirtualSiteFromContext(this IFmaLog log)
        {
            return  log.WithVirtualSiteId(VirtualSiteContext.FetchVirtualSiteContextGuid);
        }
    }
}
