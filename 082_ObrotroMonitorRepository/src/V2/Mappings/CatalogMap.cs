/*
 * Sends Catalog to MonitorData.Catalog with Id as key. Of the configured properties, only Name,
 * capped at 255 characters, and IsMachinePhysical may be null.
 */
namespace Obrotro.Monitor.Repository.V2.Mappings
{
    using Obrotro.Monitor.Model.V2;
    using System.Data.Entity.ModelConfiguration;

    public class CatalogMap : EntityTypeConfiguration<Catalog>
    {
        public CatalogMap()
        {
            ToTable("Catalog", "MonitorData");
            HasKey(c => c.Id);
            Property(c => c.CreatedDate).IsRequired();
            Property(c => c.ModifiedDate).IsRequired();
            // Name is optional here while Application and Hotfix require theirs, so catalog
            // queries and displays must allow a null name.
            Property(c => c.Name).HasMaxLength(255).IsOptional();
            Property(c => c.LifecycleState).IsRequired();
            Property(c => c.ProvisioningType).IsRequired();
            Property(c => c.PersistentUserChanges).IsRequired();
            Property(c => c.IsMachinePhysical).IsOptional();
            Property(c => c.AllocationType).IsRequired();
            Property(c => c.SessionSupport).IsRequired();
        }
    }
}
