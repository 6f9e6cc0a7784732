namespace Obrotro.Tests.Part024
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Net;
    using System.Net.Sockets;
    using Obrotro.Fma.Sdk.Dal;
    using Xunit;

    public class FenvavelTxTests
    {
        /// <summary>
        /// A transaction against a closed port on this machine fails to open its connection, is retried as the
        /// connection's settings say (2 retries, 10-20 ms apart), and then reaches the caller as the code classifies
        /// the failure. Mono's SqlClient reports every network failure with error number 0, which is none of the
        /// numbers the code lists as connectivity errors: it is a general database error, and connectivity is noted
        /// OK as for any failure that is not a connectivity problem (on Windows, 10061 would make it Failed).
        /// Performance counters are enabled as a service's SQL context enables them; no installer registered
        /// their category here.
        /// </summary>
        [Fact]
        public void ExecuteAgainstAClosedPortIsRetriedThenClassified()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            DALRuntime.EnablePerformanceCounters("Test024");
            var connection = new DALConnection(SqlClientFactory.Instance, "Data Source=127.0.0.1," + port + ";Integrated Security=true;Connect Timeout=2", 2, 10, 20);
            IFenvavelTxProvider provider = FenvavelTxProviderFactory.Create(connection, "chb.");
            var changes = new List<DALConnectivity>();
            provider.OnConnectivityChange += (s, e) => changes.Add(e.Connectivity);
            int attempts = 0;

            var ex = Assert.Throws<DALDataStoreException>(() => provider.Execute("GetSites", tx =>
            {
                attempts++;
                tx.GetStoredProcedure("GetSites");
            }));

            Assert.Equal(3, attempts);
            Assert.IsType<SqlException>(ex.InnerException);
            Assert.Equal(DBErrorType.GeneralDatabaseError, provider.GetExceptionCategory(ex.InnerException));
            Assert.Equal(DALConnectivity.OK, Assert.Single(changes));
        }

        /// <summary>
        /// An XML-typed parameter whose value is a database null is added as SQL NULL; the body opens no connection.
        /// </summary>
        [Fact]
        public void XmlParameterWithDatabaseNullIsAddedAsNull()
        {
            var connection = new DALConnection(SqlClientFactory.Instance, "Data Source=127.0.0.1,1;Integrated Security=true", 0, 10, 20);
            IFenvavelTxProvider provider = FenvavelTxProviderFactory.Create(connection, "chb.");
            var command = new SqlCommand();

            provider.Execute("SetItems", tx => tx.AddInParam(command, new SqlParameter("Items", DBNull.Value) { DbType = DbType.Xml }));

            Assert.Equal(1, command.Parameters.Count);
            Assert.Equal(DbType.Xml, command.Parameters[0].DbType);
            Assert.Same(DBNull.Value, command.Parameters[0].Value);
        }
    }
}
