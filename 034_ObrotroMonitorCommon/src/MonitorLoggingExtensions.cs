using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Logic;
using System;

namespace Obrotro.Monitor.Common
{
    /// <summary>
    /// Add Extension method to Obrotro.Fma.Sdk.Utilities.Logging.IFmaLog so
    /// the log entries provide with additional information from the FMA logging.
    /// </summary>
    public static class MonitorLoggingExtensions
    {
        /// <summary>
        /// The site id is passed as a method, not a value, so it is looked up when each entry is
        /// written.
        /// </summary>
        public static IFmaLog WithMonitorVirtualSiteId(this IFmaLog baseLogger)
        {
            // Adds MonitorVirtualSiteId extension for attributing the source of log message
            return baseLogger.WithVirtualSiteId(MonitorVirtualSiteId);
        }

        /// <summary>
        /// Used to collect MonitorVirtualSiteId as a logging parameter only if the virtualsite manager
        /// is initialized, otherwise null is returned.
        /// </summary>
        /// <returns></returns>
        private static Guid? MonitorVirtualSiteId()
        {
            // Outside an initialized virtual site manager, entries carry no site id rather than
            // Guid.Empty.
            if (VirtualSiteManager.Initialized) 
                return MonitorVirtualSiteContextBase.MonitorVirtualSiteId;

            return null;
        }
    }
}
