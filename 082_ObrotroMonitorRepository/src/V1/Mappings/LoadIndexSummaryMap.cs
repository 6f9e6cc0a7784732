/*
 * Configures how Entity Framework 6 maps LoadIndexSummary to MonitorData.LoadIndexSummaryV1, where
 * each row holds averages for one machine at a summary date and granularity. Every column
 * configured here is non-null, and SummaryDate is stored as smalldatetime, so it keeps only whole
 * minutes. The required Machine link through MachineId has no inverse collection, unlike
 * LoadIndex, which fills Machine.LoadIndex.
 */
using Obrotro.Monitor.Model.V1;
using System.Data.Entity.ModelConfiguration;

namespace Obrotro.Monitor.Repository.V1.Mappings
{
    public class LoadIndexSummaryMap : EntityTypeConfiguration<LoadIndexSummary>
    {
        public LoadIndexSummaryMap()
        {
            // Table & Column Mappings
            this.ToTable("LoadIndexSummaryV1", "MonitorData");
            this.HasKey(dgr => dgr.Id);
            this.Property(dgr => dgr.Id).HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);

            // Properties
            this.Property(dgr => dgr.CreatedDate)
                .IsRequired();

            // Relationships
            this.HasRequired(dgr => dgr.Machine)
                .WithMany()
                .HasForeignKey(dg => dg.MachineId);

            // Properties
            this.Property(dgr => dgr.SummaryDate)
                .HasColumnType("smalldatetime")
                .IsRequired();

            // Properties
            this.Property(dgr => dgr.Granularity)
                .IsRequired();

            // Properties
            this.Property(dgr => dgr.AverageLoadIndex)
                .IsRequired();

            // These averages are required even though the matching readings on LoadIndex are
            // nullable, so a summary row needs a value for each resource before it can be saved.
            this.Property(dgr => dgr.AverageCpu)
                .IsRequired();

            this.Property(dgr => dgr.AverageDisk)
                .IsRequired();

            this.Property(dgr => dgr.AverageNetwork)
                .IsRequired();

            this.Property(dgr => dgr.AverageMemory)
                .IsRequired();
        }
    }
}
