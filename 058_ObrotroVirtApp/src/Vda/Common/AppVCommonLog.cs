using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Logging;
using System;

namespace Obrotro.VirtApp.Vda.Common
{
    /// <summary>
    /// Provides a factory which returns a log handle for logging the events of
    /// the AppV common library
    /// </summary>
    sealed public class AppVCommonLogSource : IStaticLogHelperFactory
    {
        #region Constants

        /// <summary>
        /// Guid used by Log Configuration Tool to identify the log source
        /// </summary>
        private const string TraceSourceGuid = "6F2643CA-53F4-49B6-A3BC-F52DA217156F";

        /// <summary>
        /// Display name for log source in event log
        /// </summary>
        private const string TraceSourceName = "GALRETIA_DLL_DorteTor";

        #endregion

        #region IStaticLogHelperFactory Members

        /// <summary />
        /// <remarks />
        public IFmaLog BuildFmaLog()
        {
            // Each call builds a new log module from the fixed source name and GUID, so every log
            // handle made by this factory reports under the same source.
            return new LogSourceModule(TraceSourceName, TraceSourceGuid);
        }

        #endregion
    }

    /// <summary />
    /// <remarks />
    public class AppVCommonLog : StaticLogHelper<AppVCommonLogSource>
    {
        /// <summary>
        /// Default Constructor
        /// </summary>
        public AppVCommonLog()
            : base()
        {
        }
    }
}
