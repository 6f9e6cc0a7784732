/*
 * Stores Hypervisor in MonitorData.Hypervisor with Id as key, required audit dates and
 * LifecycleState, and an optional Name of up to 255 characters.
 */
using Obrotro.Monitor.Model.V2;
using System.Data.Entity.ModelConfiguration;

namespace Obrotro.Monitor.Repository.V2.Mappings
{
    public class HypervisorMap : EntityTypeConfiguration<Hypervisor>
    {
        public HypervisorMap()
        {
            ToTable("Hypervisor", "MonitorData");
            HasKey(h => h.Id);
            Property(h => h.CreatedDate).IsRequired();
            Property(h => h.ModifiedDate).IsRequired();
            Property(c => c.Name).HasMaxLength(255).IsOptional();
            Property(c => c.LifecycleState).IsRequired();
        }
    }
}
