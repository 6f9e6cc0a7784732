/*
 * Puts Application in MonitorData.Application, with Name and PublishedName required and capped at
 * 255 characters, and AdminFolder optional up to 400.
 */
namespace Obrotro.Monitor.Repository.V2.Mappings
{
    using Obrotro.Monitor.Model.V2;
    using System.Data.Entity.ModelConfiguration;

    public class ApplicationMap : EntityTypeConfiguration<Application>
    {
        public ApplicationMap()
        {
            ToTable("Application", "MonitorData");
            // Id is the key but is given no explicit generated option, unlike the identity keys in
            // ApplicationInstanceMap and the summary and log maps.
            HasKey(c => c.Id);
            Property(c => c.CreatedDate).IsRequired();
            Property(c => c.ModifiedDate).IsRequired();
            Property(c => c.Name).HasMaxLength(255).IsRequired();
            Property(c => c.PublishedName).HasMaxLength(255).IsRequired();
            Property(c => c.ApplicationType).IsOptional();
            Property(c => c.Enabled).IsOptional();
            Property(c => c.AdminFolder).HasMaxLength(400).IsOptional();
            Property(c => c.LifecycleState).IsRequired();
        }
    }
}
