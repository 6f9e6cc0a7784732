/*
 * Entity Framework DbContext over the monitor database that exposes one set per entity and
 * registers each entity's mapping when the model is built. The constructors choose the connection:
 * the static ConnectionString, a virtual site's secondary connection string, a connection the
 * caller passes in, or a SQL CE factory whose database is dropped and recreated. The two
 * DatabaseContextCreator methods pick the site constructor or the static-string constructor by
 * whether VirtualSiteManager is initialized. When detailed SQL output is enabled, Database.Log is
 * routed to LogSqlData, which traces each non-blank statement.
 */
using System;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using Obrotro.Monitor.Model.V2;
using Obrotro.Monitor.Repository.V2.Mappings;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.DataModel;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Fma.Sdk.ServiceCommon;

namespace Obrotro.Monitor.Repository.V2
{
    public class DatabaseContext : DbContext
    {
        /// <summary>
        /// Holds the builder that OnModelCreating receives. Only that method writes or reads it.
        /// </summary>
        private System.Data.Entity.DbModelBuilder _modelBuilder;
        /// <summary>
        /// Only the two constructors that read configuration set this. It stays false for every
        /// other constructor, and LogSqlData checks it again before tracing.
        /// </summary>
        private bool _enableSqlTrace;

        /// <summary>
        /// Uses the static ConnectionString. It does not hook up SQL logging and does not set a
        /// command timeout, so EF's default timeout applies.
        /// </summary>
        public DatabaseContext(bool createSql) : base(ConnectionString)
        {
            // SetInitializer is a static setting for each context type. Passing null stops EF from
            // creating or checking the database for every DatabaseContext built afterwards.
            Database.SetInitializer<DatabaseContext>(null);
            createSql = !createSql;
            // There is no site context, so no site-specific settings, such as the query timeout,
            // are applied.
            this.VirtualSiteContext = null;
        }

        public DatabaseContext() : base(ConnectionString)
        {
            Database.SetInitializer<DatabaseContext>(null);
            this.VirtualSiteContext = null;

            // With no site context, the flag is read from the global MonitorSystemConfiguration
            // instance.
            _enableSqlTrace = MonitorSystemConfiguration.GetInstance().DetailedSqlOutputEnabled;
            if (_enableSqlTrace)
            {
                Database.Log = LogSqlData;
            }
        }

        /// <summary>
        /// Connects through the site's secondary connection string and applies the site's query
        /// timeout. It does not hook up SQL logging.
        /// </summary>
        public DatabaseContext(MonitorVirtualSiteContextBase virtualSiteContext, bool createSql)
            : base(virtualSiteContext.SecondaryDBConnectionString)
        {
            this.VirtualSiteContext = virtualSiteContext;
            Database.SetInitializer<DatabaseContext>(null);
            createSql = !createSql;
            // The setter forwards the value to the underlying ObjectContext. The value is in
            // seconds, and null means the provider's default.
            this.CommandTimeout = this.VirtualSiteContext.MonitorSystemConfiguration.MonitorQueryTimeoutSeconds;
        }

        public DatabaseContext(MonitorVirtualSiteContextBase virtualSiteContext)
            : base(virtualSiteContext.SecondaryDBConnectionString)
        {
            this.VirtualSiteContext = virtualSiteContext;
            Database.SetInitializer<DatabaseContext>(null);

            // Read from the site's own configuration, so tracing can be on for one site and off
            // for another.
            _enableSqlTrace = this.VirtualSiteContext.MonitorSystemConfiguration.DetailedSqlOutputEnabled;
            if (_enableSqlTrace)
            {
                Database.Log = LogSqlData;
            }
            this.CommandTimeout = this.VirtualSiteContext.MonitorSystemConfiguration.MonitorQueryTimeoutSeconds;
        }

        /// <summary>
        /// Before VirtualSiteManager is initialized, virtualSiteContext is ignored and the static
        /// ConnectionString is used. For example, an early call passing any site still connects
        /// through ConnectionString.
        /// </summary>
        public static DatabaseContext DatabaseContextCreator(MonitorVirtualSiteContextBase virtualSiteContext)
        {
            if (VirtualSiteManager.Initialized)
            {
                return new DatabaseContext(virtualSiteContext);
            }
            return new DatabaseContext();
        }

        /// <summary>
        /// Makes the same choice for the createSql constructors. Neither of those constructors
        /// enables SQL logging.
        /// </summary>
        public static DatabaseContext DatabaseContextCreator(MonitorVirtualSiteContextBase virtualSiteContext, bool createSql)
        {
            if (VirtualSiteManager.Initialized)
            {
                return new DatabaseContext(virtualSiteContext, createSql);
            }
            return new DatabaseContext(createSql);
        }

        /// <summary>
        /// Receives the text that EF writes to Database.Log. Text that is empty or only whitespace
        /// after trimming is dropped, and everything else is traced with an "SQL Executed" prefix.
        /// </summary>
        private void LogSqlData(string sqlText)
        {
            if (VirtualSiteManager.Initialized)
            {
                // Sets the static site id to this context's site before the trace is written.
                MonitorVirtualSiteContextBase.MonitorVirtualSiteId = this.VirtualSiteContext.VirtualSiteId;
            }
            if (_enableSqlTrace && !string.IsNullOrEmpty(sqlText.Trim()))
            {
                StaticLogHelper<SqlLogSourceFactory>.TraceMsg("SQL Executed: {0}", sqlText);
            }
        }

        /// <summary>
        /// Wraps a connection the caller supplies. The true argument makes the context own the
        /// connection and dispose it along with itself. No initializer or timeout is set here.
        /// </summary>
        public DatabaseContext(System.Data.Common.DbConnection dbConn)
            : base(dbConn, true)
        {
        }

        /// <summary>
        /// Installs a drop-and-recreate initializer, so the database is rebuilt when the model is
        /// initialized. It also makes the SQL CE factory the process-wide default connection
        /// factory.
        /// </summary>
        public DatabaseContext(SqlCeConnectionFactory factory)
        {
            Database.SetInitializer(new DropCreateDatabaseAlways<DatabaseContext>());
            Database.DefaultConnectionFactory = factory;
        }

        /// <summary>
        /// Exposes the ObjectContext that underlies this DbContext. CommandTimeout reads and writes
        /// through it.
        /// </summary>
        public System.Data.Entity.Core.Objects.ObjectContext ObjectContext
        {
            get
            {
                return ((IObjectContextAdapter)this).ObjectContext;
            }
        }

        public Int32? CommandTimeout
        {
            get
            {
                return ObjectContext.CommandTimeout;
            }
            set
            {
                ObjectContext.CommandTimeout = value;
            }
        }

        /// <summary>
        /// A static value shared by every context. It must be set before the constructors that pass
        /// it to the base are called, and IsConfigured reports whether it is non-blank.
        /// </summary>
        public static string ConnectionString
        {
            get;
            set;
        }

        public static bool IsConfigured
        {
            get
            {
                return !String.IsNullOrWhiteSpace(ConnectionString);
            }
        }

        public DbSet<DesktopGroup> DesktopGroups
        {
            get;
            set;
        }

        public DbSet<Session> Sessions
        {
            get;
            set;
        }

        /// <summary>
        /// Sessions queried without change tracking. The entities returned are not tracked, so
        /// changes to them are not saved by SaveChanges.
        /// </summary>
        public DbQuery<Session> SessionAsNoTrack
        {
            get
            {
                return Sessions.AsNoTracking();
            }
        }

        public DbSet<Connection> Connections
        {
            get;
            set;
        }

        public DbSet<User> Users
        {
            get;
            set;
        }

        public DbSet<Catalog> Catalogs
        {
            get;
            set;
        }

        public DbSet<Machine> Machines
        {
            get;
            set;
        }

        public DbSet<LoadIndex> LoadIndexes
        {
            get;
            set;
        }

        public DbSet<SessionActivitySummary> SessionActivitySummaries
        {
            get;
            set;
        }

        public DbSet<ConnectionFailureLog> ConnectionFailureLogs
        {
            get;
            set;
        }

        public DbSet<MachineFailureLog> MachineFailureLogs
        {
            get;
            set;
        }

        public DbSet<TaskLog> TaskLogs
        {
            get;
            set;
        }

        public DbSet<Obrotro.Monitor.Model.VShared.ConnectionFailureCategory> ConnectionFailureCategories
        {
            get;
            set;
        }

        public DbSet<FailureLogSummary>FailureLogSummaries
        {
            get;
            set;
        }

        public DbSet<LoadIndexSummary> LoadIndexSummaries
        {
            get;
            set;
        }

        public DbSet<Hypervisor> Hypervisors
        {
            get;
            set;
        }

        public DbSet<Hotfix> Hotfixes
        {
            get;
            set;
        }

        public DbSet<MachineHotfixLog> MachineHotfixLogs
        {
            get;
            set;
        }

        public DbSet<Obrotro.Monitor.Model.V2.Application> Applications
        {
            get;
            set;
        }

        public DbSet<ApplicationInstance> ApplicationInstances
        {
            get;
            set;
        }

        public DbSet<ApplicationInstanceSummary>ApplicationActivitySummaries
        {
            get;
            set;
        }

        /// <summary>
        /// Null for the constructors that take no site context.
        /// </summary>
        public MonitorVirtualSiteContextBase VirtualSiteContext
        {
            get;
            private set;
        }

        /// <summary>
        /// EF normally calls this once for each context type and caches the model it builds. A null
        /// builder is skipped, and each mapping class configures one entity's table and columns.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            if (modelBuilder != null)
            {

                _modelBuilder = modelBuilder;

                _modelBuilder.Configurations.Add(new CatalogMap());
                _modelBuilder.Configurations.Add(new DesktopGroupMap());
                _modelBuilder.Configurations.Add(new MachineMap());
                _modelBuilder.Configurations.Add(new LoadIndexMap());
                _modelBuilder.Configurations.Add(new SessionMap());
                _modelBuilder.Configurations.Add(new ConnectionMap());
                _modelBuilder.Configurations.Add(new UserMap());
                _modelBuilder.Configurations.Add(new SessionActivitySummaryMap());
                _modelBuilder.Configurations.Add(new ConnectionFailureLogMap());
                _modelBuilder.Configurations.Add(new MachineFailureLogMap());
                _modelBuilder.Configurations.Add(new Obrotro.Monitor.Repository.Mappings.VShared.ConnectionFailureCategoryMap());
                _modelBuilder.Configurations.Add(new FailureLogSummaryMap());
                _modelBuilder.Configurations.Add(new LoadIndexSummaryMap());
                _modelBuilder.Configurations.Add(new HypervisorMap());
                _modelBuilder.Configurations.Add(new TaskLogMap());
                _modelBuilder.Configurations.Add(new HotfixMap());
                _modelBuilder.Configurations.Add(new MachineHotfixLogMap());
                _modelBuilder.Configurations.Add(new ApplicationMap());
                _modelBuilder.Configurations.Add(new ApplicationInstanceMap());
                _modelBuilder.Configurations.Add(new ApplicationInstanceSummaryMap());
            }
        }
    }
}
