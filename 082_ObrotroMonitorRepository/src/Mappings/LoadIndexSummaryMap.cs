/*
 * Maps per-machine load summaries to MonitorData.LoadIndexSummary. Each row is tied to one Machine
 * through MachineId and holds a SumCount plus summed load index, CPU, disk, network and memory
 * values, all required.
 */
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;
using Obrotro.Monitor.Model;
using System.Data.Entity.ModelConfiguration.Configuration;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class LoadIndexSummaryMap : EntityTypeConfiguration<LoadIndexSummary>
    {
        public LoadIndexSummaryMap()
        {
            this.ToTable("LoadIndexSummary", "MonitorData");
            // Identity means the database assigns Id on insert.
            this.HasKey(dgr => dgr.Id)
                .Property(dgr => dgr.Id)
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            this.Property(dgr => dgr.CreatedDate).IsRequired();

            // Each summary needs an existing Machine, and Machine exposes no collection of these
            // summaries.
            this.HasRequired(dgr => dgr.Machine)
                .WithMany()
                .HasForeignKey(dg => dg.MachineId);

            // smalldatetime stores whole minutes only, so seconds are rounded away on save.
            this.Property(dgr => dgr.SummaryDate).HasColumnType("smalldatetime").IsRequired();
            this.Property(dgr => dgr.Granularity).IsRequired();
            this.Property(dgr => dgr.SumCount).IsRequired();
            this.Property(dgr => dgr.SumLoadIndex).IsRequired();
            this.Property(dgr => dgr.SumCpu).IsRequired();
            this.Property(dgr => dgr.SumDisk).IsRequired();
            this.Property(dgr => dgr.SumNetwork).IsRequired();
            this.Property(dgr => dgr.SumMemory).IsRequired();
        }
    }
}
