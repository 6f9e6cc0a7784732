/*
 * Maps the Catalog model to the Catalog table in the MonitorData schema through Entity Framework's
 * fluent configuration. It sets the primary key, a length limit on Name, and which columns must
 * hold a value.
 */
using System.Data.Entity.ModelConfiguration;

namespace Obrotro.Monitor.Repository.V1.Mappings
{
    /// <summary>
    /// Configures mapping for catalog
    /// </summary>
    public class CatalogMap : EntityTypeConfiguration<Obrotro.Monitor.Model.V1.Catalog>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CatalogMap" /> class.
        /// </summary>
        public CatalogMap()
        {
            //Property mapping
            this.ToTable("Catalog", "MonitorData");

            // Id is the primary key that Entity Framework uses to identify each Catalog row.
            this.HasKey(c => c.Id);

            this.Property(c => c.CreatedDate)
                .IsRequired();

            this.Property(c => c.ModifiedDate)
                .IsRequired();

            // Name may be NULL and holds at most 255 characters.
            this.Property(c => c.Name)
                .HasMaxLength(255)
                .IsOptional();

            this.Property(c => c.LifecycleState)
                .IsRequired();

            this.Property(c => c.ProvisioningType)
                .IsRequired();

            this.Property(c => c.PersistentUserChanges)
                .IsRequired();

            // IsMachinePhysical is the only flag in this map that may be stored as NULL.
            this.Property(c => c.IsMachinePhysical)
                .IsOptional();

            this.Property(c => c.AllocationType)
                .IsRequired();

            this.Property(c => c.SessionSupport)
                .IsRequired();
        }
    }
}
