/*
 * Maps aggregated resource figures to MonitorData.ResourceUtilizationSummary, where each row holds
 * averages, peaks and totals for one machine at one SummaryDate and Granularity. The key combines
 * machine, granularity and date. Each row must point to a Machine, while its DesktopGroup is
 * optional. Machine has no collection back to these rows, whereas DesktopGroup lists them in
 * ResourceUtilizationSummary.
 */
using Obrotro.Monitor.Model;
using System.Data.Entity.ModelConfiguration;

namespace Obrotro.Monitor.Repository.Mappings
{
    /// <summary>
    /// Mapping for ResourceUtilizationSummary.
    /// </summary>
    public class ResourceUtilizationSummaryMap : EntityTypeConfiguration<ResourceUtilizationSummary>
    {
        /// <summary>
        /// Constructor for ResourceUtilizationSummaryMap
        /// </summary>
        public ResourceUtilizationSummaryMap()
        {
            this.ToTable("ResourceUtilizationSummary", "MonitorData");
            // Because Granularity is part of the key, rows for the same machine and SummaryDate
            // can coexist when their Granularity values differ; a second row with all three parts
            // equal is rejected as a duplicate key.
            this.HasKey(resourceUtilizationSummary => new { resourceUtilizationSummary.MachineId, resourceUtilizationSummary.Granularity, resourceUtilizationSummary.SummaryDate });
            // smalldatetime keeps whole minutes, so 08:00:40 becomes 08:01, and the key is
            // compared in that rounded form.
            this.Property(resourceUtilizationSummary => resourceUtilizationSummary.SummaryDate).HasColumnType("smalldatetime").IsRequired();
            // WithMany() without an argument means Machine carries no navigation collection for
            // these summaries.
            this.HasRequired(resourceUtilizationSummary => resourceUtilizationSummary.Machine)
                .WithMany()
                .HasForeignKey(ma => ma.MachineId);
            this.Property(resourceUtilizationSummary => resourceUtilizationSummary.AvgPercentCpu).IsRequired();
            this.Property(resourceUtilizationSummary => resourceUtilizationSummary.PeakPercentCpu).IsRequired();
            this.Property(resourceUtilizationSummary => resourceUtilizationSummary.AvgUsedMemory).IsRequired();
            this.Property(resourceUtilizationSummary => resourceUtilizationSummary.PeakUsedMemory).IsRequired();
            this.Property(resourceUtilizationSummary => resourceUtilizationSummary.AvgTotalMemory).IsRequired();
            this.Property(resourceUtilizationSummary => resourceUtilizationSummary.TotalSessionCount).IsRequired();
            this.Property(resourceUtilizationSummary => resourceUtilizationSummary.Granularity).IsRequired();
            this.Property(resourceUtilizationSummary => resourceUtilizationSummary.CreatedDate).IsRequired();
            this.Property(resourceUtilizationSummary => resourceUtilizationSummary.ModifiedDate).IsRequired();
            this.Property(resourceUtilizationSummary => resourceUtilizationSummary.MachineId).IsRequired();
            // The column is declared optional and the relationship below is declared optional;
            // both settings target DesktopGroupId.
            this.Property(resourceUtilizationSummary => resourceUtilizationSummary.DesktopGroupId).IsOptional();
            // This link is mapped with HasOptional, matching the property above, which is marked
            // optional.
            this.HasOptional(resourceUtilizationSummary => resourceUtilizationSummary.DesktopGroup)
                .WithMany(m => m.ResourceUtilizationSummary)
                .HasForeignKey(ma => ma.DesktopGroupId);
        }
    }
}
