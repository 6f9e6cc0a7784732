/*
 * Maps machine-level resource samples (CPU, used and total memory, session count) to
 * MonitorData.ResourceUtilization, keyed by machine and collection time. Each sample must belong
 * to a Machine but may lack a DesktopGroup, and both sides list the samples in their
 * ResourceUtilization collections.
 */
using Obrotro.Monitor.Model;
using System.Data.Entity.ModelConfiguration;

namespace Obrotro.Monitor.Repository.Mappings
{
    /// <summary>
    /// Mapping for ResourceUtilization.
    /// </summary>
    public class ResourceUtilizationMap : EntityTypeConfiguration<ResourceUtilization>
    {
        /// <summary>
        /// Constructor for establishing mapping for Resource Utilization
        /// </summary>
        public ResourceUtilizationMap()
        {
            this.ToTable("ResourceUtilization", "MonitorData");
            // The key permits one sample per machine per CollectedDate. Unlike ProcessUtilization,
            // no column type is set here, so the provider's default date type decides how finely
            // times are kept.
            this.HasKey(s => new { s.MachineId, s.CollectedDate, });
            this.Property(s => s.CollectedDate).IsRequired();
            this.Property(s => s.MachineId).IsRequired();
            this.Property(s => s.DesktopGroupId).IsOptional();
            this.Property(s => s.PercentCpu).IsRequired();
            this.Property(s => s.UsedMemory).IsRequired();
            this.Property(s => s.TotalMemory).IsRequired();
            this.Property(s => s.SessionCount).IsRequired();
            this.Property(s => s.CreatedDate).IsRequired();
            this.Property(s => s.ModifiedDate).IsRequired();
            this.HasRequired(r => r.Machine)
                .WithMany(m => m.ResourceUtilization)
                .HasForeignKey(g => g.MachineId);
            // DesktopGroupId is set optional above, so this relationship is mapped as optional.
            this.HasOptional(r => r.DesktopGroup)
                .WithMany(m => m.ResourceUtilization)
                .HasForeignKey(g => g.DesktopGroupId);

        }
    }
}
