using System.Data.Entity;
using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Repository.LongLivedDataContext;

namespace Obrotro.Monitor.Repository.V2
{
    /// <summary>
    /// The V2 schema with the long-lived summary data that the V2 session repository's filter, period and summary-level trend queries read (sessions
    /// with their users, machines and applications, application and session counts, logon summaries, failure
    /// trends). Like the V2 context it never creates the schema.
    /// </summary>
    public class LongLivedDataContext : DatabaseContext
    {
        public LongLivedDataContext()
        {
            Database.SetInitializer<LongLivedDataContext>(null);
        }

        public LongLivedDataContext(MonitorVirtualSiteContextBase virtualSiteContext) : base(virtualSiteContext)
        {
            Database.SetInitializer<LongLivedDataContext>(null);
        }

        /// <summary>
        /// Connects as DatabaseContextCreator does: to the site's database when the virtual site manager is
        /// initialized, else to the static connection string.
        /// </summary>
        public static LongLivedDataContext LongLivedDataContextCreator(MonitorVirtualSiteContextBase virtualSiteContext)
        {
            return VirtualSiteManager.Initialized ? new LongLivedDataContext(virtualSiteContext) : new LongLivedDataContext();
        }

        public DbSet<LongLivedSession> Session { get; set; }

        public DbSet<LongLivedApplication> Application { get; set; }

        public DbSet<SessionCount> SessionCounts { get; set; }

        public DbSet<Repository.LongLivedDataContext.ApplicationInstanceCount> ApplicationInstanceCounts { get; set; }

        public DbSet<UsageApplication> UsageApplications { get; set; }

        public DbSet<LogOnSummary> LogOnSummary { get; set; }

        public DbSet<UserProfileCount> UserProfileCount { get; set; }

        public DbSet<ConnectionFailureTrend> ConnectionFailureTrend { get; set; }

        public DbSet<MinuteSessionCount> MinuteSessionCounts { get; set; }

        public DbSet<UniqueUserCount> UniqueUserCounts { get; set; }

        public DbSet<MinuteLogOnData> MinuteLogOnData { get; set; }

        public DbSet<LogOnDataSummary> LogOnDataSummaries { get; set; }

        public DbSet<DesktopGroupConnectionFailureCount> ConnectionFailureCounts { get; set; }

        public DbSet<ConnectionFailureDetail> ConnectionFailureDetails { get; set; }

        public DbSet<Model.V2.ApplicationUsage> ApplicationUsages { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            modelBuilder.Entity<LongLivedSession>().HasKey(s => s.SessionKey);
            modelBuilder.Entity<ConnectionFailureDetail>().HasKey(f => f.FailureLogId);
            modelBuilder.Entity<ConnectionFailureTrend>().HasKey(t => new { t.Time, t.Granularity, t.ConnectionFailureCode });
            modelBuilder.Entity<ConnectionFailureTrend>().Ignore(t => t.TotalFailureDate);
            modelBuilder.Entity<ConnectionFailureTrend>().Ignore(t => t.FailureTrend);
            modelBuilder.Entity<ConnectionFailureTrend>().Ignore(t => t.DesktopGroupBreakdown);
            modelBuilder.Entity<ConnectionFailureTrend>().Ignore(t => t.Breakdown);
        }
    }
}
