/*
 * Tells Entity Framework how to store Application entities: the constructor maps them to the
 * Application table in the MonitorData schema and sets Id as the key. It also marks each column as
 * required or optional and limits the length of the text columns.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Obrotro.Monitor.Model;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class ApplicationMap : System.Data.Entity.ModelConfiguration.EntityTypeConfiguration<Application>
    {
        public ApplicationMap()
        {
            this.ToTable("Application", "MonitorData");

            this.HasKey(c => c.Id);
            this.Property(c => c.CreatedDate).IsRequired();
            this.Property(c => c.ModifiedDate).IsRequired();
            // Name and PublishedName both hold up to 255 characters and must be set. AdminFolder
            // below allows 400 characters and may be empty.
            this.Property(c => c.Name).HasMaxLength(255).IsRequired();
            this.Property(c => c.PublishedName).HasMaxLength(255).IsRequired();
            this.Property(c => c.ApplicationType).IsOptional();
            this.Property(c => c.Enabled).IsOptional();
            this.Property(c => c.AdminFolder).HasMaxLength(400).IsOptional();
            this.Property(c => c.LifecycleState).IsRequired();
            this.Property(c => c.Path).IsOptional();
            this.Property(c => c.BrowserName).IsOptional();
        }
    }
}
