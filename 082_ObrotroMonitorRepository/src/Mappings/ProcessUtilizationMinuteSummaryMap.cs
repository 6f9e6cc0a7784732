/*
 * Maps per-minute CPU and memory averages and peaks for one process on one machine to
 * MonitorData.ProcessUtilizationMinuteSummary. The composite key and the two required
 * relationships reuse the same MachineId and ProcessKey columns, so each of those key parts is
 * also a foreign key. Machine and ProcessInfo each expose these rows as a collection.
 */
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model;

namespace Obrotro.Monitor.Repository.Mappings
{
    /// <summary>
    /// Mapping for ProcessUtilizationMinuteSummary.
    /// </summary>
    public class ProcessUtilizationMinuteSummaryMap : EntityTypeConfiguration<ProcessUtilizationMinuteSummary>
    {
        /// <summary>
        /// Constructor for ProcessUtilizationMinuteSummaryMap.
        /// </summary>
        public ProcessUtilizationMinuteSummaryMap()
        {
            this.ToTable("ProcessUtilizationMinuteSummary", "MonitorData");

            // The order inside the anonymous type sets the key column order; together the three
            // parts allow one summary row per machine, minute and process.
            this.HasKey(processUtilizationMinuteSummary =>
                new
                {
                    processUtilizationMinuteSummary.MachineId,
                    processUtilizationMinuteSummary.SummaryDate,
                    processUtilizationMinuteSummary.ProcessKey
                });

            // smalldatetime stores whole minutes, so a SummaryDate of 10:15:40 is saved as 10:16
            // and would collide with a row already keyed at 10:16 for that machine and process.
            this.Property(processUtilizationMinuteSummary => processUtilizationMinuteSummary.SummaryDate)
                .HasColumnType("smalldatetime")
                .IsRequired();
            this.Property(processUtilizationMinuteSummary => processUtilizationMinuteSummary.ProcessKey)
                .IsRequired();
            this.HasRequired(processUtilizationMinuteSummary => processUtilizationMinuteSummary.ProcessInfo)
                .WithMany(processInfo => processInfo.ProcessUtilizationMinuteSummary)
                .HasForeignKey(g => g.ProcessKey);
            this.Property(processUtilizationMinuteSummary => processUtilizationMinuteSummary.MachineId)
                .IsRequired();
            this.HasRequired(processUtilizationMinuteSummary => processUtilizationMinuteSummary.Machine)
                .WithMany(ma => ma.ProcessUtilizationMinuteSummary)
                .HasForeignKey(ma => ma.MachineId);
            // The averages and peaks all map to non-null columns.
            this.Property(processUtilizationMinuteSummary => processUtilizationMinuteSummary.AvgPercentCpu)
                .IsRequired();
            this.Property(processUtilizationMinuteSummary => processUtilizationMinuteSummary.PeakPercentCpu)
                .IsRequired();
            this.Property(processUtilizationMinuteSummary => processUtilizationMinuteSummary.AvgPercentMemory)
                .IsRequired();
            this.Property(processUtilizationMinuteSummary => processUtilizationMinuteSummary.PeakPercentMemory)
                .IsRequired();

        }
    }
}
