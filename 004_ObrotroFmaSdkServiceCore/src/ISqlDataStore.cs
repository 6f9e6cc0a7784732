/*
 * Extends the SQL session with the service identifier, two initialize overloads and a separate
 * Connect call.
 */
using Obrotro.Fma.Sdk.InterServiceManager;
using Obrotro.Fma.Sdk.ServiceCore.Common;
using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets;
using Obrotro.Fma.Sdk.DelegatedAdminInterfaces;
using Obrotro.Fma.Sdk.Utilities.Logging;

namespace Obrotro.Fma.Sdk.ServiceCore
{
    public interface ISqlDataStore : ISqlSession
    {
        int ServiceUniqueIdentifier{ get; }
        void Initialize(SiteDataStoreConnection siteConnection, ISchemaProvider schemaProvider);

        /// <summary>
        /// The longer overload also takes an inter-service manager, a delegated admin provider and
        /// three loggers: general, common cmdlet and data access layer.
        /// </summary>
        void Initialize(SiteDataStoreConnection siteConnection, ISchemaProvider schemaProvider,
                        IInterServiceManager inIsm,
                        IDelegatedAdminProvider delegatedAdminProvider,
                        IFmaLog inLogger,
                        IFmaLog inCommonCmdletsLogger,
                        IFmaLog inDalLog);


        void Connect();
    }
}
