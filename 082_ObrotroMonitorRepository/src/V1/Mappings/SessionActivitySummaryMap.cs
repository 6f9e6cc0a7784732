/*
 * Maps SessionActivitySummary rows to the SessionActivitySummary table in MonitorData, each tied
 * to one desktop group and holding session counts and log-on totals for a summary date and
 * granularity.
 */
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;

using Obrotro.Monitor.Model.V1;

namespace Obrotro.Monitor.Repository.V1.Mappings
{
    /// <summary>
    /// Entity Framework mapping class for Model SessionActivitySummary
    /// </summary>
    public class SessionActivitySummaryMap : EntityTypeConfiguration<SessionActivitySummary>
    {
        public SessionActivitySummaryMap()
        {
            this.ToTable("SessionActivitySummary","MonitorData");
            this.HasKey(dgr => dgr.Id);
            // The database assigns Id on insert, and Entity Framework reads it back into the
            // entity after saving.
            this.Property(dgr => dgr.Id).HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);

            this.Property(dgr => dgr.CreatedDate).IsRequired();
            this.HasRequired(dgr => dgr.DesktopGroup).WithMany().HasForeignKey(sa => sa.DesktopGroupId);

            // smalldatetime keeps only minutes, so seconds in SummaryDate are rounded when stored.
            this.Property(dgr => dgr.SummaryDate).HasColumnType("smalldatetime").IsRequired();
            this.Property(dgr => dgr.ConnectedSessionCount).IsRequired();
            this.Property(dgr => dgr.DisconnectedSessionCount).IsRequired();
            this.Property(dgr => dgr.ConcurrentSessionCount).IsRequired();
            this.Property(dgr => dgr.TotalLogOnCount).IsRequired();
            this.Property(dgr => dgr.TotalLogOnDuration).IsRequired();
            this.Property(dgr => dgr.Granularity).IsRequired();
        }
    }
}
