namespace Obrotro.Fma.Sdk.Dal.Probe
{
    using Obrotro.Fma.Sdk.Utilities.Logging;

    /// <summary>
    /// Probes a data store's database for its schema, over its own transaction provider. (Namespace of the Dal:
    /// built here until the Dal assembly holds the probe.)
    /// </summary>
    public class SchemaProbeDAL
    {
        public SchemaProbeDAL(DALConnection dalConnection, string storedProcedureNamePrefix, DalContext dalContext, IFmaLog log)
        {
            this.TransactionProvider = FenvavelTxProviderFactory.Create(dalConnection, storedProcedureNamePrefix, dalContext, log);
        }

        public IFenvavelTxProvider TransactionProvider { get; }
    }
}
