using System.Data.Entity;
using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Monitor.Logic;

namespace Obrotro.Monitor.Repository.DataModel
{
    /// <summary>
    /// The Monitor database's read model that the minutely, period and filtered trend queries of the session repository read (their
    /// MonitorContext, ObjectContext and dbContext): minute and hour summaries, sessions with their logons,
    /// connections, metrics, failure counts and cloud jobs. It reads the database of the repository's context and,
    /// like it, never creates the schema.
    /// </summary>
    public class MonitorContext : DbContext
    {
        static MonitorContext()
        {
            Database.SetInitializer<MonitorContext>(null);
        }

        public MonitorContext(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Connects as DatabaseContext.DatabaseContextCreator does: to the site's database when the virtual site
        /// manager is initialized, else to DatabaseContext.ConnectionString.
        /// </summary>
        public static MonitorContext MonitorContextCreator(MonitorVirtualSiteContextBase virtualSiteContext)
        {
            return new MonitorContext(VirtualSiteManager.Initialized ? virtualSiteContext.SecondaryDBConnectionString : DatabaseContext.ConnectionString);
        }

        public DbSet<MinutelySessionConcurrencySummary> MinutelySessionConcurrencySummaries { get; set; }

        public DbSet<HourlySessionConcurrencySummary> HourlySessionConcurrencySummaries { get; set; }

        public DbSet<MinutelyApplicationInstanceConcurrencySummary> MinutelyApplicationInstanceConcurrencySummaries { get; set; }

        public DbSet<MinutelySuccessfulConnectionDuration> MinutelySuccessfulConnectionDurations { get; set; }

        public DbSet<MinutelyCollatedHdxConnectionStatistic> MinutelyCollatedHdxConnectionStatistics { get; set; }

        public DbSet<DesktopGroup> DesktopGroups { get; set; }

        public DbSet<UserName> UserNames { get; set; }

        public DbSet<DesktopClientProperty> DesktopClientProperties { get; set; }

        public DbSet<Session> Sessions { get; set; }

        public DbSet<Connection> Connections { get; set; }

        public DbSet<LogOn> LogOns { get; set; }

        public DbSet<LogOnDurationDetail> LogOnDurationDetails { get; set; }

        public DbSet<SessionMetricDetailOptimized> SessionMetricDetailOptimized { get; set; }

        public DbSet<SessionMetricDetail> SessionMetricDetail { get; set; }

        public DbSet<SessionMetric> SessionMetric { get; set; }

        public DbSet<SessionCount> SessionCount { get; set; }

        public DbSet<AppInstanceCount> AppInstanceCount { get; set; }

        public DbSet<AppInstancePeak> AppInstancePeaks { get; set; }

        public DbSet<ConnectedSession> Session { get; set; }

        public DbSet<ConnectionFailureCount> ConnectionFailureCount { get; set; }

        public DbSet<ConnectionFailureCountHour> ConnectionFailureCountHour { get; set; }

        public DbSet<OsJob> OsJob { get; set; }

        public DbSet<OtherCloudJob> OtherCloudJob { get; set; }

        public DbSet<VirtualMachinePowerManagementJob> VirtualMachinePowerManagementJob { get; set; }

        public DbSet<SessionJobMapView> SessionJobMapView { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.HasDefaultSchema("MonitorData");
            modelBuilder.Entity<SessionJobMapView>().HasKey(v => new { v.SessionKey, v.JobId });
            modelBuilder.Entity<Session>().HasOptional(s => s.LogOn).WithRequired(l => l.Session);
        }
    }
}
