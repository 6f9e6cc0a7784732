/*
 * Configures how Entity Framework stores Catalog entities in the MonitorData.Catalog table,
 * including the key, which columns accept null and the length of Name; the rules apply once this
 * map is added to a model builder.
 */
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class CatalogMap : EntityTypeConfiguration<Catalog>
    {
        public CatalogMap()
        {
            // Table & Column Mappings
            this.ToTable("Catalog", "MonitorData");
            this.HasKey(c => c.Id);

            this.Property(c => c.CreatedDate)
                .IsRequired();

            this.Property(c => c.ModifiedDate)
                .IsRequired();

            // Name becomes a nullable column capped at 255 characters, and EF validation rejects a
            // longer value when saving.
            this.Property(c => c.Name)
                .HasMaxLength(255)
                .IsOptional();

            this.Property(c => c.LifecycleState)
                .IsRequired();

            this.Property(c => c.ProvisioningType)
                .IsRequired();

            this.Property(c => c.PersistentUserChanges)
                .IsRequired();

            this.Property(c => c.IsMachinePhysical)
                .IsOptional();

            this.Property(c => c.AllocationType)
                .IsRequired();

            this.Property(c => c.SessionSupport)
                .IsRequired();
        }
    }
}
