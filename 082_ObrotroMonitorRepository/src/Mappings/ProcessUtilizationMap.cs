/*
 * Maps each per-process CPU and memory sample to the MonitorData.ProcessUtilization table, keyed
 * by machine, collection time and process. Each sample is tied to its Machine and its ProcessInfo,
 * and both of these list the samples.
 */
using Obrotro.Monitor.Model;
using System.Data.Entity.ModelConfiguration;

namespace Obrotro.Monitor.Repository.Mappings
{
    /// <summary>
    /// Mapping for ProcessUtilization.
    /// </summary>
    public class ProcessUtilizationMap : EntityTypeConfiguration<ProcessUtilization>
    {
        /// <summary>
        /// Constructor for establishing mapping for ProcessUtilization
        /// </summary>
        public ProcessUtilizationMap()
        {
            this.ToTable("ProcessUtilization", "MonitorData");
            // smalldatetime on CollectedDate keeps only minutes, so the key allows one row per
            // machine, process and minute; 10:15:20 and 10:15:25 both become 10:15.
            this.HasKey(s => new { s.MachineId, s.CollectedDate, s.ProcessKey });
            this.Property(s => s.CollectedDate).HasColumnType("smalldatetime").IsRequired();
            this.Property(s => s.PercentCpu).IsRequired();
            this.Property(s => s.PercentMemory).IsRequired();
            this.Property(s => s.ProcessKey).IsRequired();
            this.HasRequired(r => r.ProcessInfo)
                .WithMany(m => m.ProcessUtilization)
                .HasForeignKey(g => g.ProcessKey);
            this.Property(s => s.MachineId).IsRequired();
            this.HasRequired(r => r.Machine)
                .WithMany(m => m.ProcessUtilization)
                .HasForeignKey(g => g.MachineId);
        }
    }
}
