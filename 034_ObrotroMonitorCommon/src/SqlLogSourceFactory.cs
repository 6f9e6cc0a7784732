/*
 * Defines the MonitorSql log source, which tags each entry with the monitor virtual site id and
 * the transaction id. SqlLog has a private constructor, so it is used only through its inherited
 * static members.
 */
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Logging;

namespace Obrotro.Monitor.Common
{
    public sealed class SqlLogSourceFactory : IStaticLogHelperFactory
    {
        public IFmaLog BuildFmaLog()
        {
            var logSourceModule = new LogSourceModule("MonitorSql", "4fa9c1f6-4847-43d9-b17d-6fb2a0f8ab1b");
            return logSourceModule.WithMonitorVirtualSiteId()
                .WithTransactionId()
                ; // note FmaLog should never be null
        }
    }

    public sealed class SqlLog : StaticLogHelper<SqlLogSourceFactory>
    {
        private SqlLog()
        {}
    }
}
