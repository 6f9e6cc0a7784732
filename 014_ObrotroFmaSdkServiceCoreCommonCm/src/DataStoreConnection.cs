/*
 * Abstract base for one named data store's connection: subclasses supply Load and Save to fetch
 * and persist the connection string, and Open calls Load and then builds a DALConnection and a
 * transaction provider scoped to the schema prefix. IsOpen is derived only from whether a
 * transaction provider exists, so Close and a failed Open both make it false. Notify compares the
 * current connection string with the last one announced and raises ConnectionChanged only when it
 * differs. A static service name, shared by every instance, is stamped on each DALConnection built
 * here.
 */
namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
    using System;
    using System.Collections.Generic;

    using Obrotro.Fma.Sdk.Dal;
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Fma.Sdk.Utilities.Events;
    using Obrotro.Fma.Sdk.Utilities.Logging;
    using Obrotro.Fma.Sdk.Utilities.Service;

    public abstract class DataStoreConnection
    {
        /// <summary>
        /// Suffixed with "." to form the prefix given to the transaction provider and probe DALs,
        /// so a schema name X becomes "X.".
        /// </summary>
        private readonly string schemaName;

        private readonly IDalWrapper dal;

        /// <summary>
        /// Exposed through Log for cmdlet tracing; dalLog below is handed only to probe DALs.
        /// </summary>
        private readonly IFmaLog log = Loggers.Cmdlet;

        private readonly IFmaLog dalLog = Loggers.Dal;

        /// <summary>
        /// Makes the compare-and-set of PreviousConnectionString in Notify atomic, so two
        /// concurrent notifications for one change raise the event once.
        /// </summary>
        private readonly object thisLock = new object();

        /// <summary>
        /// Static, so the last four-argument constructor call sets it for every instance in the
        /// process, including subclass instances that never pass a service name; it may still be
        /// null when CreateDalConnection reads it.
        /// </summary>
        private static string serviceName;

        protected DataStoreConnection(string dataStore, string schemaName)
            : this(dataStore, schemaName, TypeResolver<IDalWrapper>.Instance)
        {
        }

        protected DataStoreConnection(string dataStore, string schemaName, IDalWrapper inDal)
        {
            this.dal = inDal;

            // Null, empty and whitespace-only names are all rejected; the wrapper is stored before
            // this check.
            if (string.IsNullOrWhiteSpace(dataStore))
            {
                throw new ArgumentException("Data store not specified.");
            }

            if (string.IsNullOrWhiteSpace(schemaName))
            {
                throw new ArgumentException("Schema name not specified.");
            }

            this.DataStore = dataStore;
            this.schemaName = schemaName;
        }

        protected DataStoreConnection(string serviceName, string dataStore, string schemaName, IDalWrapper inDal)
            : this(dataStore, schemaName, inDal)
        {
            // Writes the shared static field, changing the Name of DALConnections later created by
            // any instance.
            DataStoreConnection.serviceName = serviceName;
        }
        
        /// <summary>
        /// Raised only through Notify, and only when the connection string actually changed.
        /// </summary>
        public event System.EventHandler<EventArgs> ConnectionChanged;

        protected IFmaLog Log
        {
            get
            {
                return this.log;
            }
        }

        protected IDalWrapper Dal
        {
            get
            {
                return this.dal;
            }
        }

        public string DataStore { get; private set; }

        public DALConnection DalConnection { get; private set; }

        public string ConnectionString { get; set; }

        public ServiceStatus Status { get; set; }

        public Dictionary<string, string> ErrorData { get; set; }

        public IFenvavelTxProvider TransactionProvider { get; protected set; }

        /// <summary>
        /// Open can return true without making this true, when Load succeeds with an empty
        /// connection string.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                return this.TransactionProvider != null;
            }
        }

        public DALConnectivity DalConnectivity
        {
            get
            {
                if (!this.IsOpen)
                {
                    return DALConnectivity.None;
                }

                return this.TransactionProvider.Connectivity;
            }
        }

        /// <summary>
        /// Last connection string announced through ConnectionChanged; it starts null, so the first
        /// Notify with a non-empty string raises the event.
        /// </summary>
        protected string PreviousConnectionString { get; private set; }

        public virtual void Clear()
        {
            using (new MethodLogger("Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets.DataStoreConnection.Clear"))
            {
                // Closing first means no provider outlives the connection string being cleared;
                // Notify then fires if the previous string was non-empty.
                this.Close();
                this.ConnectionString = null;
                this.Status = ServiceStatus.Unknown;
                this.ErrorData = null;
                this.Notify();
                this.Log.TraceMsg("Cleared connection string for {0} data store", this.DataStore);
            }
        }

        /// <summary>
        /// Returns Load's result; when Load fails, the existing DalConnection and
        /// TransactionProvider are left as they were.
        /// </summary>
        public virtual bool Open()
        {
            using (new MethodLogger("Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets.DataStoreConnection.Open"))
            {
                bool returnValue;

                try
                {
                    returnValue = this.Load();

                    if (returnValue)
                    {
                        if (!string.IsNullOrEmpty(this.ConnectionString))
                        {
                            // Not a testing connection, so 5 connect attempts, with fixed-interval
                            // retry.
                            this.DalConnection = CreateDalConnection(this.ConnectionString, false, true);
                            this.Log.TraceMsg("Created DAL connection for {0} data store", this.DataStore);
                            this.TransactionProvider = FenvavelTxProviderFactory.Create(this.DalConnection, this.schemaName + ".", null, null);
                            this.Log.TraceMsg("Created transaction provider for {0} data store", this.DataStore);
                        }
                        else
                        {
                            this.Log.TraceMsg("No configured connection for {0} data store", this.DataStore);
                        }
                    }
                }
                catch (DALInvalidConnectionStringException)
                {
                    this.Log.TraceMsg("Invalid connection string for {0} data store", this.DataStore);
                    this.DalConnection = null;
                    this.TransactionProvider = null;
                    // ConfigurationInvalid separates a malformed string from a failed load, which
                    // subclasses report as Unknown.
                    this.Status = ServiceStatus.ConfigurationInvalid;
                    this.ErrorData = null;
                    returnValue = false;
                }
                
                return returnValue;
            }
        }

        public virtual void Close()
        {
            using (new MethodLogger("Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets.DataStoreConnection.Close"))
            {
                // Only drops the references; ConnectionString, Status and ErrorData are kept, so
                // Open can rebuild from them.
                this.DalConnection = null;
                this.TransactionProvider = null;
            }
        }

        /// <summary>
        /// Open treats false as failure and creates no connection.
        /// </summary>
        public abstract bool Load();

        public abstract bool Save();

        public Obrotro.Fma.Sdk.Dal.Probe.SchemaProbeDAL CreateProbeDal()
        {
            return new Obrotro.Fma.Sdk.Dal.Probe.SchemaProbeDAL(this.DalConnection, this.schemaName + ".", null, this.dalLog);
        }

        /// <summary>
        /// Builds a separate connection for a candidate string without touching DalConnection; by
        /// default testing is true, giving a single connect attempt, and retries are not
        /// fixed-interval.
        /// </summary>
        public Obrotro.Fma.Sdk.Dal.Probe.SchemaProbeDAL CreateProbeDal(string connectionString, bool testing = true, bool shouldLogInsecureMessage = false)
        {
            return new Obrotro.Fma.Sdk.Dal.Probe.SchemaProbeDAL(CreateDalConnection(connectionString, testing, false), this.schemaName + ".", null, this.dalLog, shouldLogInsecureMessage);
        }
        
        protected virtual void OnConnectionChanged()
        {
            this.ConnectionChanged.Fire(this, EventArgs.Empty);
        }

        protected virtual void Notify()
        {
            using (new MethodLogger("Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets.DataStoreConnection.Notify"))
            {
                // The traced form comes from SqlUtils rather than the raw string.
                string connectionStringForTracing = SqlUtils.ConnectionStringForTracing(this.ConnectionString);
                this.Log.TraceMsg("The connection string for data store {0} is {1}", this.DataStore, connectionStringForTracing);

                lock (this.thisLock)
                {
                    // Null and empty compare equal here, so going from null to "" raises no event,
                    // while "" to "abc" does.
                    if ((this.ConnectionString ?? string.Empty) != (this.PreviousConnectionString ?? string.Empty))
                    {
                        this.PreviousConnectionString = this.ConnectionString;
                        this.OnConnectionChanged();
                    }
                }
            }
        }
        
        private static DALConnection CreateDalConnection(string connectionString, bool testing, bool fixedIntervalRetry)
        {
            using (new MethodLogger("Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets.DataStoreConnection.CreateDalConnection"))
            {
                // DbProviderFactories throws if the "System.Data.SqlClient" invariant name is not
                // registered.
                var factory = System.Data.Common.DbProviderFactories.GetFactory("System.Data.SqlClient");
                // Example: testing=true gives 1 attempt, testing=false gives 5.
                int connectRetryCount = testing ? 1 : 5;
                return new DALConnection(factory, connectionString, connectRetryCount, 500, 1000, fixedIntervalRetry, 60, 10, null) { Name = serviceName };
            }
        }
    }
}
