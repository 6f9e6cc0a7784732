/*
 * Maps SessionActivitySummary entities to MonitorData.SessionActivitySummary, where each row holds
 * session and log-on counts for one DesktopGroup at a SummaryDate and Granularity. The code
 * supplies Id instead of the database generating it, so a repeated value fails on insert.
 */
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model;
using System.ComponentModel.DataAnnotations.Schema;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class SessionActivitySummaryMap : EntityTypeConfiguration<SessionActivitySummary>
    {
        public SessionActivitySummaryMap()
        {
            // Table & Column Mappings
            this.ToTable("SessionActivitySummary", "MonitorData");
            this.HasKey(dgr => dgr.Id)
                .Property(dgr => dgr.Id)
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);

            this.Property(dgr => dgr.CreatedDate)
                .IsRequired();

            // WithMany() takes no argument, so DesktopGroup has no collection of summaries, and
            // the link can only be followed from a summary to its group.
            this.HasRequired(dgr => dgr.DesktopGroup)
                .WithMany()
                .HasForeignKey(sa => sa.DesktopGroupId);

            // The smalldatetime type keeps whole minutes and covers 1900-01-01 to 2079-06-06, so a
            // SummaryDate of 10:15:40 is stored as 10:16, and a date outside that range fails on
            // save.
            this.Property(dgr => dgr.SummaryDate)
                .HasColumnType("smalldatetime")
                .IsRequired();

            this.Property(dgr => dgr.ConnectedSessionCount)
                .IsRequired();

            this.Property(dgr => dgr.DisconnectedSessionCount)
                .IsRequired();

            this.Property(dgr => dgr.ConcurrentSessionCount)
                .IsRequired();

            this.Property(dgr => dgr.TotalLogOnCount)
                .IsRequired();

            this.Property(dgr => dgr.TotalLogOnDuration)
                .IsRequired();

            this.Property(dgr => dgr.Granularity)
               .IsRequired();
        }
    }
}
