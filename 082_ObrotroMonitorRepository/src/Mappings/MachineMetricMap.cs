/*
 * Maps raw machine metric samples to MonitorData.MachineMetric, one row per machine per collection
 * time, each belonging to a required machine.
 */
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class MachineMetricMap : EntityTypeConfiguration<MachineMetric>
    {
        public MachineMetricMap()
        {
            // Table name
            this.ToTable("MachineMetric", "MonitorData");
            // A second sample for the same machine with an identical CollectedDate violates this
            // key and fails on save.
            this.HasKey(k => new { k.MachineId, k.CollectedDate });

            this.Property(s => s.CollectedDate).IsRequired();

            this.Property(s => s.MachineId).IsRequired();

            this.Property(s => s.Iops).IsRequired();
            this.Property(s => s.Latency).IsRequired();

            this.HasRequired(r => r.Machine)
                .WithMany(m => m.MachineMetric)
                .HasForeignKey(g => g.MachineId);
        }
    }
}
