/*
 * Maps LoadIndexSummary rows in MonitorData. Each row holds per-machine running sums for one
 * SummaryDate at one Granularity, and every sum column is required.
 */
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model.V2;

namespace Obrotro.Monitor.Repository.V2.Mappings
{
    public class LoadIndexSummaryMap : EntityTypeConfiguration<LoadIndexSummary>
    {
        public LoadIndexSummaryMap()
        {
            ToTable("LoadIndexSummary", "MonitorData");
            HasKey(dgr => dgr.Id)
                .Property(dgr => dgr.Id).HasDatabaseGeneratedOption(
                    System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);

            Property(dgr => dgr.CreatedDate).IsRequired();

            // WithMany() with no argument gives Machine no collection of its summaries, so queries
            // have to start from LoadIndexSummary.
            HasRequired(dgr => dgr.Machine)
                .WithMany()
                .HasForeignKey(dg => dg.MachineId);

            // smalldatetime keeps only whole minutes and rounds the seconds, so 10:15:40 is stored
            // as 10:16. Dates must also fall between 1900-01-01 and 2079-06-06.
            Property(dgr => dgr.SummaryDate)
                .HasColumnType("smalldatetime")
                .IsRequired();
            Property(dgr => dgr.Granularity).IsRequired();

            Property(dgr => dgr.SumCount).IsRequired();
            Property(dgr => dgr.SumLoadIndex).IsRequired();
            Property(dgr => dgr.SumCpu).IsRequired();
            Property(dgr => dgr.SumDisk).IsRequired();
            Property(dgr => dgr.SumNetwork).IsRequired();
            Property(dgr => dgr.SumMemory).IsRequired();
        }
    }
}
