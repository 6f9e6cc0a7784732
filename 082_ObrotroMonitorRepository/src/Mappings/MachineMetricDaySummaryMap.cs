/*
 * Tells Entity Framework how machine day summaries map to MonitorData.MachineMetricDaySummary,
 * keyed by machine and date, each linked to one required machine and holding non-nullable IOPS and
 * latency figures.
 */
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class MachineMetricDaySummaryMap : EntityTypeConfiguration<MachineMetricDaySummary>
    {
        public MachineMetricDaySummaryMap()
        {
            // Table name
            this.ToTable("MachineMetricDaySummary", "MonitorData");
            // Composite key: at most one row per machine per SummaryDate value.
            this.HasKey(k => new { k.MachineId, k.SummaryDate});

            // smalldatetime keeps minute precision, so 10:00:29 is stored as 10:00 and 10:00:30 as
            // 10:01.
            this.Property(machineMetricSummary => machineMetricSummary.SummaryDate).HasColumnType("smalldatetime").IsRequired();

            // Each summary needs an existing machine and shows up in that machine's
            // MachineMetricSummary collection.
            this.HasRequired(machineMetricSummary => machineMetricSummary.Machine)
                .WithMany(ma => ma.MachineMetricSummary)
                .HasForeignKey(ma => ma.MachineId);

            this.Property(machineMetricSummary => machineMetricSummary.AvgIops).IsRequired();
            this.Property(machineMetricSummary => machineMetricSummary.PeakIops).IsRequired();
            this.Property(machineMetricSummary => machineMetricSummary.MachineId).IsRequired();
            this.Property(machineMetricSummary => machineMetricSummary.AvgLatency).IsRequired();
        }
    }
}
