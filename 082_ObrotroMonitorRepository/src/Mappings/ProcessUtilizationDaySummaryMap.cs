/*
 * Maps per-process daily utilization summaries to MonitorData.ProcessUtilizationDaySummary. Each
 * row is keyed by machine, date and process, and points to one required ProcessInfo and one
 * required machine through separate foreign keys. It stores non-nullable average and peak
 * percentages for CPU and memory.
 */
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class ProcessUtilizationDaySummaryMap : EntityTypeConfiguration<ProcessUtilizationDaySummary>
    {
        public ProcessUtilizationDaySummaryMap()
        {
            // Table name
            this.ToTable("ProcessUtilizationDaySummary", "MonitorData");
            // At most one row per machine, date and process key; summarising a process twice for
            // the same SummaryDate violates the key.
            this.HasKey(processUtilizationDaySummary => new { processUtilizationDaySummary.MachineId, processUtilizationDaySummary.SummaryDate, processUtilizationDaySummary.ProcessKey });

            // smalldatetime keeps only minutes, so 23:59:45 rounds up to 00:00 on the next day.
            this.Property(processUtilizationDaySummary => processUtilizationDaySummary.SummaryDate).HasColumnType("smalldatetime").IsRequired();
            this.Property(processUtilizationDaySummary => processUtilizationDaySummary.ProcessKey).IsRequired();

            // ProcessKey is both part of the primary key and the foreign key to ProcessInfo, whose
            // ProcessUtilizationDaySummary collection holds these rows.
            this.HasRequired(processUtilizationDaySummary => processUtilizationDaySummary.ProcessInfo)
                .WithMany(processInfo=>processInfo.ProcessUtilizationDaySummary)
                .HasForeignKey(g => g.ProcessKey);

            this.Property(processUtilizationDaySummary => processUtilizationDaySummary.MachineId).IsRequired();

            this.HasRequired(processUtilizationDaySummary => processUtilizationDaySummary.Machine)
                .WithMany(ma => ma.ProcessUtilizationDaySummary)
                .HasForeignKey(ma => ma.MachineId);

            this.Property(processUtilizationDaySummary => processUtilizationDaySummary.AvgPercentCpu).IsRequired();
            this.Property(processUtilizationDaySummary => processUtilizationDaySummary.PeakPercentCpu).IsRequired();
            this.Property(processUtilizationDaySummary => processUtilizationDaySummary.AvgPercentMemory).IsRequired();
            this.Property(processUtilizationDaySummary => processUtilizationDaySummary.PeakPercentMemory).IsRequired();
        }
    }
}
