/*
 * Maps per-process hourly utilization summaries to MonitorData.ProcessUtilizationHourSummary. The
 * layout matches the day summary: rows are keyed by machine, time and process, tied to a required
 * ProcessInfo and a required machine, and hold non-nullable average and peak percentages for CPU
 * and memory.
 */
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class ProcessUtilizationHourSummaryMap : EntityTypeConfiguration<ProcessUtilizationHourSummary>
    {
        public ProcessUtilizationHourSummaryMap()
        {
            // Table name
            this.ToTable("ProcessUtilizationHourSummary", "MonitorData");
            // Rows for different hours differ only in SummaryDate, so each hour needs its own
            // distinct timestamp.
            this.HasKey(processUtilizationHourSummary => new { processUtilizationHourSummary.MachineId, processUtilizationHourSummary.SummaryDate, processUtilizationHourSummary.ProcessKey });

            // At minute precision 14:00 and 15:00 stay distinct, but two values within the same
            // minute collapse into one key.
            this.Property(processUtilizationHourSummary => processUtilizationHourSummary.SummaryDate).HasColumnType("smalldatetime").IsRequired();
            this.Property(processUtilizationHourSummary => processUtilizationHourSummary.ProcessKey).IsRequired();

            // Each hour row needs an existing ProcessInfo and appears in that process's
            // ProcessUtilizationHourSummary collection.
            this.HasRequired(processUtilizationHourSummary => processUtilizationHourSummary.ProcessInfo)
                .WithMany(processInfo => processInfo.ProcessUtilizationHourSummary)
                .HasForeignKey(g => g.ProcessKey);

            this.Property(processUtilizationHourSummary => processUtilizationHourSummary.MachineId).IsRequired();

            this.HasRequired(processUtilizationHourSummary => processUtilizationHourSummary.Machine)
                .WithMany(ma => ma.ProcessUtilizationHourSummary)
                .HasForeignKey(ma => ma.MachineId);

            this.Property(processUtilizationHourSummary => processUtilizationHourSummary.AvgPercentCpu).IsRequired();
            this.Property(processUtilizationHourSummary => processUtilizationHourSummary.PeakPercentCpu).IsRequired();
            this.Property(processUtilizationHourSummary => processUtilizationHourSummary.AvgPercentMemory).IsRequired();
            this.Property(processUtilizationHourSummary => processUtilizationHourSummary.PeakPercentMemory).IsRequired();
        }
    }
}
