namespace Obrotro.Monitor.Service
{
    using System.Collections.Generic;
    using System.Data;
    using Obrotro.Fma.Sdk.Dal;
    using Obrotro.Fma.Sdk.ServiceCore;
    using Obrotro.Fma.Sdk.Utilities.Logging;
    using Obrotro.Monitor.Logic;

    /// <summary>
    /// The Monitor's data access layer: FMA's service core DAL over the site's data stores, with the Monitor's own calls
    /// (IMonitorDalBase): its stored procedures in the site database, as the service core's calls are.
    /// </summary>
    public sealed class MonitorDal : ServiceCoreDal, IMonitorDalBase
    {
        public void UpdateEnabledFeatures(string[] features)
        {
            this.DalLog.TraceEntryExit("DAL >>> UpdateEnabledFeatures({0})", string.Join(",", features));
            this.TransactionProvider.Execute("TX$UpdateEnabledFeatures", (FenvavelTx transaction) =>
            {
                using (var command = transaction.GetStoredProcedure("UpdateEnabledFeatures"))
                {
                    transaction.AddXmlInParam(command, "Features", features);
                    transaction.ExecuteRetVoid(command);
                }
            });
        }

        public string[] GetEnabledFeatures()
        {
            var features = new List<string>();
            this.TransactionProvider.Execute("TX$GetEnabledFeatures", (FenvavelTx transaction) =>
            {
                using (var command = transaction.GetStoredProcedure("GetEnabledFeatures"))
                using (var reader = transaction.ExecuteQuery(command, CommandBehavior.Default))
                {
                    while (reader.Read())
                    {
                        features.Add(reader.GetString(0));
                    }
                }
            });
            return features.ToArray();
        }
    }
}
