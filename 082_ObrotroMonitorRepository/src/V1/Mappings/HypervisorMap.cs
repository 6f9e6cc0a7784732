/*
 * Configures how Entity Framework 6 maps Hypervisor to MonitorData.Hypervisor, requiring the audit
 * dates and LifecycleState, and allowing a null name of up to 255 characters.
 */
using Obrotro.Monitor.Model.V1;
using System.Data.Entity.ModelConfiguration;

namespace Obrotro.Monitor.Repository.V1.Mappings
{
    public class HypervisorMap : EntityTypeConfiguration<Hypervisor>
    {
        public HypervisorMap()
        {
            // Table & Column Mappings
            this.ToTable("Hypervisor", "MonitorData");
            // Id has no explicit generation option, so EF conventions decide whether the database
            // assigns it.
            this.HasKey(h => h.Id);

            // Properties
            this.Property(h => h.CreatedDate)
                .IsRequired();

            // Properties
            this.Property(h => h.ModifiedDate)
                .IsRequired();

            // Properties
            this.Property(h => h.Name)
                .HasMaxLength(255)
                .IsOptional();

            // Properties
            this.Property(c => c.LifecycleState)
                .IsRequired();
        }
    }
}
