/*
 * Maps Hypervisor entities to MonitorData.Hypervisor with a key, two required audit dates, an
 * optional Name of up to 255 characters and a required LifecycleState, and configures no
 * relationships.
 */
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class HypervisorMap : EntityTypeConfiguration<Hypervisor>
    {
        public HypervisorMap()
        {
            // Table & Column Mappings
            this.ToTable("Hypervisor", "MonitorData");
            this.HasKey(h => h.Id);

            this.Property(h => h.CreatedDate)
                .IsRequired();

            this.Property(h => h.ModifiedDate)
                .IsRequired();

            this.Property(c => c.Name)
                .HasMaxLength(255)
                .IsOptional();

            this.Property(c => c.LifecycleState)
                .IsRequired();
        }
    }
}
