/*
 * Reads named service settings for a virtual site; callers set VirtualSiteContext before calling
 * GetStringValue.
 */
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Model;

namespace Obrotro.Monitor.Repository.Helpers
{
    public interface ICloudConfigurationFetcher
    {
        MonitorVirtualSiteContextBase VirtualSiteContext { get; set; }
        string GetStringValue(ServiceConfigurationType key, string defaultValue = null);
    }
}
