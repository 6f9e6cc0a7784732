/*
 * Configures how Entity Framework 6 maps FailureLogSummary to MonitorData.FailureLogSummary. Each
 * row holds a failure count for a desktop group, summary date, granularity, failure category and
 * failure code, and every column configured here is non-null. The row must reference an existing
 * DesktopGroup through DesktopGroupId, and DesktopGroup keeps no collection of summaries.
 * SummaryDate is stored as smalldatetime, which keeps only whole minutes, so seconds are rounded
 * away on save.
 */
using Obrotro.Monitor.Model.V1;
using System.Data.Entity.ModelConfiguration;

namespace Obrotro.Monitor.Repository.V1.Mappings
{
    public class FailureLogSummaryMap : EntityTypeConfiguration<FailureLogSummary>
    {
        public FailureLogSummaryMap()
        {
            // Table & Column Mappings
            this.ToTable("FailureLogSummary", "MonitorData");
            this.HasKey(dgr => dgr.Id);
            // The database assigns Id on insert, so new summaries are saved without setting it.
            this.Property(dgr => dgr.Id).HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);

            // Properties
            this.Property(dgr => dgr.CreatedDate)
                .IsRequired();

            // Relationships
            this.HasRequired(dgr => dgr.DesktopGroup)
                .WithMany()
                .HasForeignKey(dgr => dgr.DesktopGroupId);

            // Properties
            this.Property(dgr => dgr.SummaryDate)
                .HasColumnType("smalldatetime")
                .IsRequired();

            // Properties
            this.Property(dgr => dgr.FailureCount)
                .IsRequired();

            // Properties
            this.Property(dgr => dgr.FailureCategory)
                .IsRequired();

            // Properties
            this.Property(dgr => dgr.FailureCode)
                .IsRequired();

            // Properties
            this.Property(dgr => dgr.Granularity)
                .IsRequired();
        }
    }
}
