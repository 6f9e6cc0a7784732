/*
 * Chooses a transaction provider from the runtime type name of the connection's provider factory.
 * Only the SqlClient factory is recognised, and any other type throws
 * DALUnsupportedProviderException carrying that name. A null context falls back to
 * DalContext.Default.
 */
using System.Data.Common;

using Obrotro.Fma.Sdk.Utilities.Logging;

namespace Obrotro.Fma.Sdk.Dal {
  public static class FenvavelTxProviderFactory {
    public static IFenvavelTxProvider Create(
        DALConnection dalConnection,
        string spNamePrefix,
        DalContext dalContext = null,
        IFmaLog log = null) {
      dalContext = dalContext ?? DalContext.Default;
      string providerKind = dalConnection.Provider.GetType().ToString();
      switch (providerKind) {
        case "System.Data.SqlClient.SqlClientFactory":
          return new SqlTxProvider(dalConnection, spNamePrefix, dalContext, log);
        default:
          throw new DALUnsupportedProviderException(providerKind);
      }
    }
  }
}
