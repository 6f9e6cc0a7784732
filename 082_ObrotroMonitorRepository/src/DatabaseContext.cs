/*
 * An Entity Framework 6 context for the monitoring database: it exposes each table as a DbSet and,
 * in OnModelCreating, registers one mapping configuration per entity. Its constructors differ in
 * where the connection comes from: the static ConnectionString, an explicit string, a virtual
 * site's secondary connection string, an open DbConnection, or a SQL CE connection factory.
 * Callers are meant to use DatabaseContextCreator, which picks the virtual-site constructor when
 * VirtualSiteManager.Initialized is true and the static connection string otherwise. Most
 * constructors turn off database initialization, take the command timeout from monitor
 * configuration and, when detailed SQL output is enabled, send EF's SQL log to LogSqlData.
 */
#region Namespaces

#region

using System;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Diagnostics.CodeAnalysis;
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Pnaa;
using Obrotro.Monitor.Model.VShared;
using Obrotro.Monitor.Repository.Mappings;
using Obrotro.Monitor.Repository.Mappings.VShared;

#endregion

#endregion

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// The static ConnectionString is shared by every instance in the AppDomain, while
    /// VirtualSiteContext and the SQL trace flag belong to each instance and are fixed at
    /// construction.
    /// </summary>
    public class DatabaseContext : DbContext
    {
        /// <summary>
        /// Holds the builder most recently handed to OnModelCreating; it is assigned only there and
        /// only when that builder is non-null.
        /// </summary>
        private DbModelBuilder _modelBuilder;

        /// <summary>
        /// Read by LogSqlData on every logged fragment; it stays false for the constructors that
        /// never assign it, so those instances never write SQL traces.
        /// </summary>
        private bool _enableSqlTrace;

        /// <summary>
        /// Connects through the static ConnectionString, so that value must be set before this
        /// runs; unlike SharedConstruction it never reads DetailedSqlOutputEnabled and attaches no
        /// SQL logging.
        /// </summary>
        public DatabaseContext(bool createSql) : base(ConnectionString)
        {
            // A null initializer tells EF not to create, check or migrate the schema, so the
            // context runs against whatever tables already exist.
            Database.SetInitializer<DatabaseContext>(null);
            VirtualSiteContext = null;
            createSql = !createSql;
            // Forwards through the CommandTimeout property to the underlying ObjectContext, so the
            // configured number of seconds applies to every command this context issues.
            CommandTimeout = MonitorSystemConfiguration.GetInstance().MonitorQueryTimeoutSeconds;
        }

        /// <summary>
        /// Besides opening this context on the given string, it overwrites the shared static
        /// ConnectionString, so later parameterless or boolean contexts and IsConfigured all see
        /// this value.
        /// </summary>
        public DatabaseContext(string connectionString) : base(connectionString)
        {
            ConnectionString = connectionString;
            VirtualSiteContext = null;
            SharedConstruction();
        }

        /// <summary>
        /// Falls back to the static ConnectionString; when the virtual site manager is running it
        /// only traces an error and still builds the context without a site.
        /// </summary>
        public DatabaseContext() : base(ConnectionString)
        {
            // This guard only logs: construction goes on and VirtualSiteContext stays null, which
            // LogSqlData later reads when the manager is initialized.
            if (VirtualSiteManager.Initialized)
            {
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr(
                    "DatabaseContextCreator method must be used when VSM is initialized. Direct use of constructor is not allowed.");
            }

            VirtualSiteContext = null;
            SharedConstruction();
        }

        /// <summary>
        /// Setup shared by the string and parameterless constructors, reading both settings from
        /// the singleton MonitorSystemConfiguration rather than from a virtual site.
        /// </summary>
        private void SharedConstruction()
        {
            Database.SetInitializer<DatabaseContext>(null);
            // The flag is stored as well as used here because LogSqlData checks it again on each
            // call.
            _enableSqlTrace = MonitorSystemConfiguration.GetInstance().DetailedSqlOutputEnabled;
            if (_enableSqlTrace)
            {
                // EF calls the Database.Log delegate for each piece of text it writes about a
                // command, including SQL, parameters and timing lines.
                Database.Log = LogSqlData;
            }

            CommandTimeout = MonitorSystemConfiguration.GetInstance().MonitorQueryTimeoutSeconds;
        }

        /// <summary>
        /// Opens on the site's secondary database connection string, so a null virtualSiteContext
        /// throws before the body runs; this overload attaches no SQL logging.
        /// </summary>
        public DatabaseContext(MonitorVirtualSiteContextBase virtualSiteContext, bool createSql) : base(virtualSiteContext.SecondaryDBConnectionString)
        {
            VirtualSiteContext = virtualSiteContext;
            Database.SetInitializer<DatabaseContext>(null);
            createSql = !createSql;

            // Timeout comes from the site's own configuration object rather than the process-wide
            // singleton, so different sites can use different limits.
            CommandTimeout = VirtualSiteContext.MonitorSystemConfiguration.MonitorQueryTimeoutSeconds;
        }

        /// <summary>
        /// Site-bound context used by DatabaseContextCreator when the virtual site manager is
        /// initialized; both trace and timeout settings come from the site's configuration.
        /// </summary>
        public DatabaseContext(MonitorVirtualSiteContextBase virtualSiteContext) : base(virtualSiteContext.SecondaryDBConnectionString)
        {
            VirtualSiteContext = virtualSiteContext;
            Database.SetInitializer<DatabaseContext>(null);
            // With tracing on, every fragment EF logs passes through LogSqlData, which stamps this
            // site's id before writing.
            _enableSqlTrace = VirtualSiteContext.MonitorSystemConfiguration.DetailedSqlOutputEnabled;
            if (_enableSqlTrace)
            {
                Database.Log = LogSqlData;
            }

            CommandTimeout = VirtualSiteContext.MonitorSystemConfiguration.MonitorQueryTimeoutSeconds;
        }

        /// <summary>
        /// Picks the constructor from the manager's state; for example, with Initialized true a
        /// site passed in yields a context on that site's secondary database, while with
        /// Initialized false the site argument is ignored and may be null, and the static
        /// ConnectionString is used.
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
        /// Same choice as the other overload, but routed to the constructors taking the boolean,
        /// neither of which attaches SQL logging.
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
        /// Sink for EF's Database.Log; it is attached only when the trace flag was true at
        /// construction, and the flag is checked again here.
        /// </summary>
        private void LogSqlData(string sqlText)
        {
            if (VirtualSiteManager.Initialized)
            {
                // Sets the static, ambient virtual site id to this context's site before tracing;
                // when the manager is initialized this dereferences VirtualSiteContext, which the
                // site constructors always set.
                MonitorVirtualSiteContextBase.MonitorVirtualSiteId = VirtualSiteContext.VirtualSiteId;
            }

            // EF also emits blank or newline-only fragments; for example, "\r\n" trims to empty
            // and is dropped, while "SELECT 1" is written with the "SQL Executed:" prefix.
            if (_enableSqlTrace && !string.IsNullOrEmpty(sqlText.Trim()))
            {
                StaticLogHelper<SqlLogSourceFactory>.TraceMsg("SQL Executed: {0}", sqlText);
            }
        }

        /// <summary>
        /// Passing true as contextOwnsConnection makes EF dispose the given connection when this
        /// context is disposed, so callers must not reuse it afterwards; this overload sets no
        /// initializer and no SQL logging.
        /// </summary>
        public DatabaseContext(DbConnection dbConn) : base(dbConn, true)
        {
            CommandTimeout = MonitorSystemConfiguration.GetInstance().MonitorQueryTimeoutSeconds;
        }

        /// <summary>
        /// Uses DbContext's parameterless base, which resolves the connection by convention from
        /// the context's name through the default connection factory.
        /// </summary>
        public DatabaseContext(SqlCeConnectionFactory factory)
        {
            // DropCreateDatabaseAlways drops and recreates the database the first time the context
            // initializes; SetInitializer is registered per context type, so it stays in effect
            // for later DatabaseContext instances until a constructor sets it back to null.
            Database.SetInitializer(new DropCreateDatabaseAlways<DatabaseContext>());
            // DefaultConnectionFactory is a process-wide EF setting, so every context in the
            // AppDomain that relies on convention-based connections uses this factory afterwards.
            Database.DefaultConnectionFactory = factory;
            CommandTimeout = MonitorSystemConfiguration.GetInstance().MonitorQueryTimeoutSeconds;
        }

        /// <summary>
        /// Unwraps the DbContext through IObjectContextAdapter; the CommandTimeout property and
        /// anything else needing the older ObjectContext API go through here.
        /// </summary>
        public ObjectContext ObjectContext
        {
            get { return ((IObjectContextAdapter) this).ObjectContext; }
        }

        /// <summary>
        /// Reads and writes the ObjectContext's timeout in seconds; null leaves the timeout to the
        /// provider's default.
        /// </summary>
        public int? CommandTimeout
        {
            get { return ObjectContext.CommandTimeout; }
            set { ObjectContext.CommandTimeout = value; }
        }

        /// <summary>
        /// Static and shared by every instance; the string constructor writes it, and the
        /// parameterless and boolean constructors read it when they are created.
        /// </summary>
        public static string ConnectionString { get; set; }

        /// <summary>
        /// False for null, empty or whitespace-only values; for example, "   " reports not
        /// configured even though it is non-null.
        /// </summary>
        public static bool IsConfigured
        {
            get { return !string.IsNullOrWhiteSpace(ConnectionString); }
        }

        /// <summary>
        /// EF assigns these public DbSet properties when the context is constructed, so none of
        /// them is null on a live instance.
        /// </summary>
        public DbSet<DesktopGroup> DesktopGroups { get; set; }

        //Session and related tables
        public DbSet<Session> Sessions { get; set; }

        /// <summary>
        /// Each read returns a new no-tracking query: entities it loads are not attached, so
        /// changes to them are not saved by SaveChanges, and repeated reads return separate object
        /// instances.
        /// </summary>
        public DbQuery<Session> SessionAsNoTrack
        {
            get { return Sessions.AsNoTracking(); }
        }

        public DbSet<Connection> Connections { get; set; }
        public DbSet<User> Users { get; set; }

        public DbSet<Catalog> Catalogs { get; set; }
        public DbSet<Machine> Machines { get; set; }
        public DbSet<LoadIndex> LoadIndexes { get; set; }

        public DbSet<SessionActivitySummary> SessionActivitySummaries { get; set; }

        //Failure & Notification Tables
        public DbSet<ConnectionFailureLog> ConnectionFailureLogs { get; set; }
        public DbSet<MachineFailureLog> MachineFailureLogs { get; set; }
        public DbSet<TaskLog> TaskLogs { get; set; }
        public DbSet<ConnectionFailureCategory> ConnectionFailureCategories { get; set; }
        public DbSet<FailureLogSummary> FailureLogSummaries { get; set; }
        public DbSet<LoadIndexSummary> LoadIndexSummaries { get; set; }

        public DbSet<Hypervisor> Hypervisors { get; set; }

        public DbSet<Hotfix> Hotfixes { get; set; }
        public DbSet<MachineHotfixLog> MachineHotfixLogs { get; set; }

        // Application Diagnostics Tables.
        public DbSet<Application> Applications { get; set; }
        public DbSet<ApplicationInstance> ApplicationInstances { get; set; }
        public DbSet<ApplicationError> ApplicationErrors { get; set; }
        public DbSet<ApplicationFault> ApplicationFaults { get; set; }
        /// <summary>
        /// The property name differs from the entity type it holds; queries must use
        /// ApplicationActivitySummaries to reach ApplicationInstanceSummary rows.
        /// </summary>
        public DbSet<ApplicationInstanceSummary> ApplicationActivitySummaries { get; set; }

        public DbSet<ServerOSDesktopSummary> ServerOSDesktopSummaries { get; set; }
        public DbSet<DesktopOSDesktopSummary> DesktopOSDesktopSummaries { get; set; }
        /// <summary>
        /// Get-only and assigned only by the two site constructors; every other constructor leaves
        /// it null.
        /// </summary>
        public MonitorVirtualSiteContextBase VirtualSiteContext { get; }

        //Probe Tables
        public DbSet<ProbeEndPoint> ProbeEndpoints { get; set; }
        public DbSet<ProbeLog> ProbeLogs { get; set; }
        public DbSet<ProbeResult> ProbeResults { get; set; }
        public DbSet<ProbeRule> ProbeRules { get; set; }
        public DbSet<ProbeRuleApplication> ProbeRuleApplications { get; set; }
        public DbSet<ProbeRuleEndPoint> ProbeRuleEndpoints { get; set; }
        public DbSet<ProbeStage> ProbeStages { get; set; }

        /// <summary>
        /// Unlike most sets here, these four use singular property names; code that refers to them
        /// must match these names exactly.
        /// </summary>
        public DbSet<ProbeLogDesktop> ProbeLogDesktop { get; set; }
        public DbSet<ProbeRuleDesktop> ProbeRuleDesktop { get; set; }
        public DbSet<ProbeResultDesktop> ProbeResultDesktop { get; set; }
        public DbSet<ProbeDesktop> ProbeDesktop { get; set; }

        public DbSet<LogOnMetric> LogOnMetrics { get; set; }

        public DbSet<SessionAutoReconnect> SessionAutoReconnects { get; set; }

        public DbSet<Notification> Notifications { get; set; }

        /// <summary>
        /// The property name carries an extra "s" after Notification; code must use
        /// NotificationsLogs to reach NotificationLog rows.
        /// </summary>
        public DbSet<NotificationLog> NotificationsLogs { get; set; }

        public DbSet<NotificationRule> NotificationRules { get; set; }

        public DbSet<NotificationRuleGroup> NotificationRuleGroups { get; set; }

        public DbSet<NotificationRuleParameter> NotificationRuleParameters { get; set; }

        public DbSet<NotificationRuleAction> NotificationRuleActions { get; set; }

        public DbSet<NotificationRuleTarget> NotificationRuleTargets { get; set; }

        public DbSet<NotificationRuleTargetValue> NotificationRuleTargetValues { get; set; }

        public DbSet<NotificationTarget> NotificationTargets { get; set; }

        public DbSet<NotificationTargetValue> NotificationTargetValues { get; set; }

        public DbSet<NotificationRuleParameterChangeLog> NotificationRuleParameterChangeLogs { get; set; }

        public DbSet<NotificationEmailServerConfiguration> NotificationEmailServerConfigurations { get; set; }

        public DbSet<NotificationSnmpConfiguration> NotificationSnmpConfigurations { get; set; }

        public DbSet<NotificationActionEmail> NotificationActionEmails { get; set; }

        public DbSet<NotificationEmailAddress> NotificationEmailAddresses { get; set; }

        public DbSet<SessionMetrics> SessionMetrics { get; set; }
        
        //Resource Utilization
        public DbSet<ResourceUtilization> ResourceUtilization { get; set; }
        
        //Resource Utilization Summary
        public DbSet<ResourceUtilizationSummary> ResourceUtilizationSummary { get; set; }
        
        // Process Information table
        public DbSet<ProcessInfo> Processes { get; set; }

        // Win32_Process metrics.
        public DbSet<ProcessUtilization> ProcessUtilization { get; set; }
        
        // Win32_Process metrics per minute.
        public DbSet<ProcessUtilizationMinuteSummary> ProcessUtilizationMinuteSummary { get; set; }

        // Win32_Process metrics per hour.
        public DbSet<ProcessUtilizationHourSummary> ProcessUtilizationHourSummary { get; set; }

        // Win32_Process metrics per day.
        public DbSet<ProcessUtilizationDaySummary> ProcessUtilizationDaySummary { get; set; }

        // Machine metrics.
        public DbSet<MachineMetric> MachineMetric { get; set; }

        // Machine metrics daily summary.
        public DbSet<MachineMetricDaySummary> MachineMetricSummary { get; set; }

        // Machine summaries as part of the secondary db.
        public DbSet<MachineSummary> MachineSummaries { get; set; }

        // ServiceTable, Table here just for get the compatible status from DC
        public DbSet<ServiceConfiguration> ServiceConfigurations { get; set; }

        #region OnModelCreating

        /// <summary>
        /// EF calls this when it first builds the model for this context type and caches the result
        /// for the AppDomain, so the mappings registered here are shared by all instances whichever
        /// constructor made them; the attributes only silence analysis warning CA1806 for each map
        /// created inline.
        /// </summary>
        protected override void OnModelCreating([SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.CatalogMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.DesktopGroupMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.MachineMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.LoadIndexMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.SessionMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.ConnectionMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.UserMap")] [SuppressMessage("Microsoft.Usage",
            "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.SessionActivitySummaryMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.ConnectionFailureLogMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.MachineFailureLogMap")] [SuppressMessage("Microsoft.Usage",
            "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.VShared.ConnectionFailureCategoryMap")] [
            SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
                , MessageId = "Obrotro.Monitor.Repository.Mappings.FailureLogSummaryMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.LoadIndexSummaryMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.HypervisorMap")] [SuppressMessage("Microsoft.Usage",
            "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.TaskLogMap")] [SuppressMessage("Microsoft.Usage",
            "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.HotfixMap")] [SuppressMessage("Microsoft.Usage",
            "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.MachineHotfixLogMap")] [SuppressMessage("Microsoft.Usage",
            "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.ApplicationMap")] [SuppressMessage("Microsoft.Usage",
            "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.ApplicationErrorMap")] [SuppressMessage("Microsoft.Usage",
            "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.ApplicationFaultMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.ApplicationInstanceMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.ApplicationInstanceSummaryMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.DesktopOSDesktopSummaryMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.ServerOSDesktopSummaryMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.NotificationMap")] [SuppressMessage("Microsoft.Usage",
            "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.NotificationLogMap")] [SuppressMessage("Microsoft.Usage",
            "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.NotificationRuleMap")] [SuppressMessage("Microsoft.Usage",
            "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.NotificationRuleParameterChangeLogMap")] [
            SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
                , MessageId = "Obrotro.Monitor.Repository.Mappings.NotificationRuleParameterMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.NotificationRuleGroupMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.NotificationRuleActionMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.NotificationRuleTargetMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.NotificationRuleTargetValueMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.NotificationTargetMap")] [SuppressMessage("Microsoft.Usage",
            "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.NotificationTargetValueMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.NotificationEmailServerConfigurationMap")] [
            SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
                , MessageId = "Obrotro.Monitor.Repository.Mappings.NotificationSnmpConfigurationMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.NotificationActionEmailMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.NotificationEmailAddressMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.ResourceUtilizationMap")] [SuppressMessage("Microsoft.Usage",
            "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.ResourceUtilizationSummaryMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.ProcessInfoMap")] [SuppressMessage("Microsoft.Usage",
            "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.ProcessUtilizationMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.ProcessUtilizationMinuteSummaryMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.ProcessUtilizationHourSummaryMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.ProcessUtilizationDaySummaryMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.SessionMetricsMap")] [SuppressMessage("Microsoft.Usage",
            "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.MachineMetricMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.MachineMetricDaySummaryMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.ProbeEndPointMap")] [SuppressMessage("Microsoft.Usage",
            "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.ProbeLogMap")] [SuppressMessage("Microsoft.Usage",
            "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.ProbeResultMap")] [SuppressMessage("Microsoft.Usage",
            "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.ProbeRuleApplicationMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.ProbeRuleMap")] [SuppressMessage("Microsoft.Usage",
            "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.ProbeRuleEndPointMap")] [SuppressMessage("Microsoft.Usage",
            "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.ProbeStageMap")] [SuppressMessage("Microsoft.Usage",
            "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.ProbeLogDesktopMap")] [SuppressMessage("Microsoft.Usage",
            "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.ProbeRuleDesktopMap")] [SuppressMessage("Microsoft.Usage",
            "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.ProbeResultDesktopMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.ProbeDesktopMap")] [SuppressMessage("Microsoft.Usage",
            "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.LogOnMetricMap")] [SuppressMessage("Microsoft.Usage",
            "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.MachineSummaryMap")] [SuppressMessage("Microsoft.Usage",
            "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.SessionAutoReconnectMap")] [SuppressMessage(
            "Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"
            , MessageId = "Obrotro.Monitor.Repository.Mappings.ServiceConfigurationMap")]
            DbModelBuilder modelBuilder)
        {
            // EF supplies the builder, so null is not expected; this guard just makes the method
            // do nothing rather than throw.
            if (modelBuilder != null)
            {
                // Keeps the builder in the field before the maps are added; each map below is
                // built inline and handed straight to the builder's configuration registrar.
                this._modelBuilder = modelBuilder;

                // Each map shapes one entity's table, keys and columns; a DbSet whose entity has
                // no map registered here is mapped by EF's naming conventions instead.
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
                // This map comes from the Mappings.VShared namespace, unlike the others in this
                // group, which come from Mappings.
                this._modelBuilder.Configurations.Add(new ConnectionFailureCategoryMap());
                this._modelBuilder.Configurations.Add(new FailureLogSummaryMap());
                this._modelBuilder.Configurations.Add(new LoadIndexSummaryMap());
                this._modelBuilder.Configurations.Add(new HypervisorMap());
                this._modelBuilder.Configurations.Add(new TaskLogMap());
                this._modelBuilder.Configurations.Add(new HotfixMap());
                this._modelBuilder.Configurations.Add(new MachineHotfixLogMap());

                // Application diagnostics, desktop summary, notification, resource, process and
                // machine metric maps follow, in the same grouping as the DbSet properties above.
                this._modelBuilder.Configurations.Add(new ApplicationMap());
                this._modelBuilder.Configurations.Add(new ApplicationErrorMap());
                this._modelBuilder.Configurations.Add(new ApplicationFaultMap());
                this._modelBuilder.Configurations.Add(new ApplicationInstanceMap());
                this._modelBuilder.Configurations.Add(new ApplicationInstanceSummaryMap());
                this._modelBuilder.Configurations.Add(new DesktopOSDesktopSummaryMap());
                this._modelBuilder.Configurations.Add(new ServerOSDesktopSummaryMap());
                this._modelBuilder.Configurations.Add(new NotificationMap());
                this._modelBuilder.Configurations.Add(new NotificationLogMap());
                this._modelBuilder.Configurations.Add(new NotificationRuleMap());
                this._modelBuilder.Configurations.Add(new NotificationRuleParameterChangeLogMap());
                this._modelBuilder.Configurations.Add(new NotificationRuleParameterMap());
                this._modelBuilder.Configurations.Add(new NotificationRuleGroupMap());
                this._modelBuilder.Configurations.Add(new NotificationRuleActionMap());
                this._modelBuilder.Configurations.Add(new NotificationRuleTargetMap());
                this._modelBuilder.Configurations.Add(new NotificationRuleTargetValueMap());
                this._modelBuilder.Configurations.Add(new NotificationTargetMap());
                this._modelBuilder.Configurations.Add(new NotificationTargetValueMap());
                this._modelBuilder.Configurations.Add(new NotificationEmailServerConfigurationMap());
                this._modelBuilder.Configurations.Add(new NotificationSnmpConfigurationMap());
                this._modelBuilder.Configurations.Add(new NotificationActionEmailMap());
                this._modelBuilder.Configurations.Add(new NotificationEmailAddressMap());
                this._modelBuilder.Configurations.Add(new ResourceUtilizationMap());
                this._modelBuilder.Configurations.Add(new ResourceUtilizationSummaryMap());
                this._modelBuilder.Configurations.Add(new ProcessInfoMap());
                this._modelBuilder.Configurations.Add(new ProcessUtilizationMap());
                this._modelBuilder.Configurations.Add(new ProcessUtilizationMinuteSummaryMap());
                this._modelBuilder.Configurations.Add(new ProcessUtilizationHourSummaryMap());
                this._modelBuilder.Configurations.Add(new ProcessUtilizationDaySummaryMap());
                this._modelBuilder.Configurations.Add(new SessionMetricsMap());
                this._modelBuilder.Configurations.Add(new MachineMetricMap());
                this._modelBuilder.Configurations.Add(new MachineMetricDaySummaryMap());
                // Probe maps for endpoints, logs, results, rules and stages; the desktop variants
                // are registered separately just below.
                this._modelBuilder.Configurations.Add(new ProbeEndPointMap());
                this._modelBuilder.Configurations.Add(new ProbeLogMap());
                this._modelBuilder.Configurations.Add(new ProbeResultMap());
                this._modelBuilder.Configurations.Add(new ProbeRuleApplicationMap());
                this._modelBuilder.Configurations.Add(new ProbeRuleMap());
                this._modelBuilder.Configurations.Add(new ProbeRuleEndPointMap());
                this._modelBuilder.Configurations.Add(new ProbeStageMap());

                this._modelBuilder.Configurations.Add(new ProbeLogDesktopMap());
                this._modelBuilder.Configurations.Add(new ProbeRuleDesktopMap());
                this._modelBuilder.Configurations.Add(new ProbeResultDesktopMap());
                this._modelBuilder.Configurations.Add(new ProbeDesktopMap());

                // Registered after the probe maps although their DbSets are declared elsewhere;
                // the order of Add calls does not change which table each entity maps to.
                this._modelBuilder.Configurations.Add(new LogOnMetricMap());
                this._modelBuilder.Configurations.Add(new MachineSummaryMap());
                this._modelBuilder.Configurations.Add(new SessionAutoReconnectMap());

                // The model's configuration is final once this method returns, so any new entity
                // map must be added inside this null guard to take effect.
                this._modelBuilder.Configurations.Add(new ServiceConfigurationMap());
            }
        }

        #endregion
    }
}
