/*
 * Maps SessionActivitySummary rows, which hold per-desktop-group session counts and logon totals
 * for one SummaryDate at a given Granularity. Every column is required.
 */
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model.V2;

namespace Obrotro.Monitor.Repository.V2.Mappings
{
    public class SessionActivitySummaryMap : EntityTypeConfiguration<SessionActivitySummary>
    {
        public SessionActivitySummaryMap()
        {
            ToTable("SessionActivitySummary", "MonitorData");
            HasKey(dgr => dgr.Id)
                .Property(dgr => dgr.Id).HasDatabaseGeneratedOption(
                    System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);

            Property(dgr => dgr.CreatedDate).IsRequired();

            // WithMany() without an argument gives DesktopGroup no collection of these summaries,
            // and DesktopGroupId is non-nullable.
            HasRequired(dgr => dgr.DesktopGroup)
                .WithMany()
                .HasForeignKey(sa => sa.DesktopGroupId);

            // As in LoadIndexSummary, smalldatetime rounds seconds to the nearest minute, so
            // summary times less than a minute apart can be stored as the same value.
            Property(dgr => dgr.SummaryDate)
                .HasColumnType("smalldatetime")
                .IsRequired();
            Property(dgr => dgr.ConnectedSessionCount).IsRequired();
            Property(dgr => dgr.DisconnectedSessionCount).IsRequired();
            Property(dgr => dgr.ConcurrentSessionCount).IsRequired();
            Property(dgr => dgr.TotalLogOnCount).IsRequired();
            Property(dgr => dgr.TotalLogOnDuration).IsRequired();
            Property(dgr => dgr.Granularity).IsRequired();
        }
    }
}
