using Obrotro.Monitor.Model;
using Obrotro.Monitor.Repository.Mappings;

namespace Obrotro.Monitor.Repository.V1
{
    using System;
    using System.Data.Entity;
    using System.Data.Entity.Core.Objects;
    using System.Data.Entity.Infrastructure;
    using Obrotro.Monitor.Common;
    using Obrotro.Monitor.Logic;
    using Obrotro.Monitor.Model.V1;
    using Obrotro.Monitor.Model.VShared;
    using Obrotro.Monitor.Repository.Entity.V1;
    using Obrotro.Monitor.Repository.Mappings.VShared;
    using Obrotro.Monitor.Repository.V1.Mappings;
    using Obrotro.Fma.Sdk.ServiceCommon;
    using Obrotro.Fma.Sdk.Utilities.Logging;
    using MonitorConfiguration = Obrotro.Monitor.DataModel.MonitorConfiguration;
    using MonitorSystemConfiguration = Obrotro.Monitor.DataModel.MonitorSystemConfiguration;

    /// <summary>
    /// Chooses its connection per virtual site: a static connection string is used only when
    /// VirtualSiteManager is not initialized. Every constructor that takes a connection turns off
    /// database initialization, so the schema is never created or migrated, except in the SQL CE
    /// constructor.
    /// </summary>
    public class DatabaseContext : DbContext
    {
        /// <summary>
        /// The database model builder.
        /// </summary>
        DbModelBuilder _modelBuilder;
        /// <summary>
        /// Flag to enable or disable sql tracing
        /// </summary>
        private Boolean _enableSqlTrace;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="DatabaseContext"/> class.
        /// </summary>
        /// <param name="createSql">Flag determing whether a new database should be created.</param>
        public DatabaseContext(bool createSql)
            : base(ConnectionString)
        {
            // This overload does not enable SQL tracing or set the command timeout. The createSql
            // argument has no effect on the context.
            Database.SetInitializer<DatabaseContext>(null);
            createSql = !createSql;

            VirtualSiteContext = null;            
        }

        public DatabaseContext()
            : base(ConnectionString)
        {
            Database.SetInitializer<DatabaseContext>(null);
            VirtualSiteContext = null;
            // Tracing is read once per context. Changing the setting affects only contexts created
            // afterwards.
            this._enableSqlTrace = MonitorSystemConfiguration.GetInstance().DetailedSqlOutputEnabled;
            if (this._enableSqlTrace)
            {
                this.Database.Log = this.LogSqlData;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DatabaseContext"/> class.
        /// </summary>
        /// <param name="virtualSiteContext">The virtual site context.</param>
        /// <param name="createSql">Flag determing whether a new database should be created.</param>
        public DatabaseContext(MonitorVirtualSiteContextBase virtualSiteContext, bool createSql)
            : base(virtualSiteContext.SecondaryDBConnectionString)
        {
            this.VirtualSiteContext = virtualSiteContext;
            Database.SetInitializer<DatabaseContext>(null);
            createSql = !createSql;
            // Applies the per-site query timeout to every command, including the raw SQL run by
            // BulkDelete.
            this.CommandTimeout = this.VirtualSiteContext.MonitorSystemConfiguration.MonitorQueryTimeoutSeconds;
            
        }

         /// <summary>
        /// Initializes a new instance of the <see cref="DatabaseContext"/> class.
        /// </summary>
        /// <param name="virtualSiteContext">The virtual site context.</param>
        public DatabaseContext(MonitorVirtualSiteContextBase virtualSiteContext)
            : base(virtualSiteContext.SecondaryDBConnectionString)
        {
            this.VirtualSiteContext = virtualSiteContext;
            Database.SetInitializer<DatabaseContext>(null);
           
            this._enableSqlTrace = this.VirtualSiteContext.MonitorSystemConfiguration.DetailedSqlOutputEnabled;
            if (this._enableSqlTrace)
            {
                this.Database.Log = this.LogSqlData;
            }

            this.CommandTimeout = this.VirtualSiteContext.MonitorSystemConfiguration.MonitorQueryTimeoutSeconds;            
        }

        /// <summary>
        /// Database context creator, creates the context with a database defined in virtual site context.
        /// </summary>
        /// <param name="virtualSiteContext">The virtual site context.</param>
        /// <returns>new instance of the level database context.</returns>
        public static DatabaseContext DatabaseContextCreator(MonitorVirtualSiteContextBase virtualSiteContext)
        {
            // The virtualSiteContext argument is ignored when the manager is not initialized, and
            // the static ConnectionString must have been set first.
            if (VirtualSiteManager.Initialized)
            {
                return new DatabaseContext(virtualSiteContext);
            }
            else
            {
                return new DatabaseContext();
            }
        }

        /// <summary>
        /// Database context creator, creates the context with a database defined in virtual site context.
        /// </summary>
        /// <param name="virtualSiteContext">The virtual site context.</param>
        /// <param name="createSql">Flag determining whether the database should be created.</param>
        /// <returns>new instance of the level database context.</returns>
        public static DatabaseContext DatabaseContextCreator(MonitorVirtualSiteContextBase virtualSiteContext, bool createSql)
        {
            if (VirtualSiteManager.Initialized)
            {
                return new DatabaseContext(virtualSiteContext, createSql);
            }
            else
            {
                return new DatabaseContext(createSql);
            }
        }

        private void LogSqlData(string sqlText)
        {
            if (VirtualSiteManager.Initialized)
            {
                // Sets the static site id so the log line is attributed to this context's site.
                // The value is shared, so concurrent contexts overwrite it.
                MonitorVirtualSiteContextBase.MonitorVirtualSiteId = this.VirtualSiteContext.VirtualSiteId;
            }

            // Trim throws on null text. Whitespace-only fragments are skipped.
            if (this._enableSqlTrace && !string.IsNullOrEmpty(sqlText.Trim()))
            {
                StaticLogHelper<Common.SqlLogSourceFactory>.TraceMsg("SQL Executed: {0}", sqlText);
            }
        }

        public DatabaseContext(SqlCeConnectionFactory factory)
        {
            // This constructor sets static, process-wide state: it drops and recreates the
            // database on each initialization and swaps the default connection factory for every
            // context created afterwards.
            Database.SetInitializer(new DropCreateDatabaseAlways<DatabaseContext>());
            Database.DefaultConnectionFactory = factory;
        }

        public ObjectContext ObjectContext
        {
            get
            {
                return ((IObjectContextAdapter)this).ObjectContext;
            }
        }

        /// <summary>
        /// Gets or sets the command timeout.
        /// </summary>
        /// <value>
        /// The command timeout.
        /// </value>
        public int? CommandTimeout 
        {
            // Null means the provider default timeout.
            get
            {
                return ((IObjectContextAdapter)this).ObjectContext.CommandTimeout;
            }
            set
            {
                ((IObjectContextAdapter)this).ObjectContext.CommandTimeout = value;
            }
        }

        /// <summary>
        /// Gets or sets the connection string
        /// </summary>
        public static string ConnectionString { get; set; }

        /// <summary>
        /// Gets a value indicating whether the DatabaseContext has been configured.
        /// </summary>
        public static bool IsConfigured
        {
            get
            {
                // True for any non-blank value; the string is not checked for being a valid
                // connection string.
                return !string.IsNullOrWhiteSpace(ConnectionString);
            }
        }
        
        /// <summary>
        /// Gets or sets the desktop groups.
        /// </summary>
        public DbSet<DesktopGroup> DesktopGroups { get; set; }

        /// <summary>
        /// Gets or sets the sessions.
        /// </summary>
        public DbSet<Session> Sessions { get; set; }

        /// <summary>
        /// Gets or sets the connections.
        /// </summary>
        public DbSet<Connection> Connections { get; set; }

        /// <summary>
        /// Gets or sets the users.
        /// </summary>
        public DbSet<User> Users { get; set; }

        /// <summary>
        /// Gets or sets the catalogs.
        /// </summary>
        public DbSet<Catalog> Catalogs { get; set; }

        /// <summary>
        /// Gets or sets the machines.
        /// </summary>
        public DbSet<Machine> Machines { get; set; }

        /// <summary>
        /// Gets or sets the load indexes.
        /// </summary>
        public DbSet<LoadIndex> LoadIndexes { get; set; }

        /// <summary>
        /// Gets or sets the session activity summarieses.
        /// </summary>
        public DbSet<SessionActivitySummary> SessionActivitySummaries { get; set; }

        /// <summary>
        /// Gets or sets the connection failure logs.
        /// </summary>
        public DbSet<ConnectionFailureLog> ConnectionFailureLogs { get; set; }
        
        /// <summary>
        /// Gets or sets the machine failure logs.
        /// </summary>
        public DbSet<MachineFailureLog> MachineFailureLogs { get; set; }

        /// <summary>
        /// Gets or sets the task logs.
        /// </summary>
        public DbSet<TaskLog> TaskLogs { get; set; }

        /// <summary>
        /// Gets or sets the connection failure categories.
        /// </summary>
        public DbSet<ConnectionFailureCategory> ConnectionFailureCategories { get; set; }

        /// <summary>
        /// Gets or sets the failure log summaries.
        /// </summary>
        public DbSet<FailureLogSummary> FailureLogSummaries { get; set; }

        /// <summary>
        /// Gets or sets the load index summaries.
        /// </summary>
        public DbSet<LoadIndexSummary> LoadIndexSummaries { get; set; }

        /// <summary>
        /// Gets or sets the hypervisors.
        /// </summary>
        public DbSet<Hypervisor> Hypervisors { get; set; }

        // The summary sets that the summary trend queries of the V1 session repository read.
        public DbSet<DesktopGroupSession> DesktopGroupSessions { get; set; }

        public DbSet<DesktopGroupConnection> DesktopGroupConnections { get; set; }

        public DbSet<DesktopGroupConcurrentSession> DesktopGroupConcurrentSessions { get; set; }

        public DbSet<LogonDurationItem> LogonDurationItems { get; set; }

        public DbSet<ConnectionFailureSummary> ConnectionFailureSummaries { get; set; }

        /// <summary>
        /// Gets the virtual site context.
        /// </summary>
        public MonitorVirtualSiteContextBase VirtualSiteContext { get; }
        
        /// <summary>
        /// Mapping database and classes
        /// </summary>
        /// <param name="modelBuilder">Model builder.</param>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Entity Framework calls this once per context type and caches the model, so changes
            // to these mappings need a new process.
            if (modelBuilder != null)
            {
                this._modelBuilder = modelBuilder;
            
                this._modelBuilder.Configurations.Add(new CatalogMap());
                this._modelBuilder.Configurations.Add(new DesktopGroupMap());
                this._modelBuilder.Configurations.Add(new MachineMap());
                this._modelBuilder.Configurations.Add(new LoadIndexMap());
                this._modelBuilder.Configurations.Add(new SessionMap());
                this._modelBuilder.Configurations.Add(new ConnectionMap());
                this._modelBuilder.Configurations.Add(new UserMap());
                this._modelBuilder.Configurations.Add(new SessionActivitySummaryMap());
                this._modelBuilder.Configurations.Add(new ConnectionFailureLogMap());
                this._modelBuilder.Configurations.Add(new MachineFailureLogMap());
                this._modelBuilder.Configurations.Add(new ConnectionFailureCategoryMap());
                this._modelBuilder.Configurations.Add(new FailureLogSummaryMap());
                this._modelBuilder.Configurations.Add(new LoadIndexSummaryMap());
                this._modelBuilder.Configurations.Add(new HypervisorMap());
                this._modelBuilder.Configurations.Add(new TaskLogMap());
            }           
        }
    }
}
