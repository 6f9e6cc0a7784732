/*
 * Maps hotfix records to MonitorData.Hotfix, where only Name must be present and every text column
 * is capped at 255 characters.
 */
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model;
using System.Data.Entity.ModelConfiguration.Configuration;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class HotfixMap : EntityTypeConfiguration<Hotfix>
    {
        public HotfixMap()
        {
            this.ToTable("Hotfix", "MonitorData");
            // No generation option is set on Id here, so whether the database supplies it depends
            // on Entity Framework's key conventions.
            this.HasKey(m => m.Id);

            // A null Name fails the required check when saving, and longer strings exceed the 255
            // limit.
            this.Property(d => d.Name).HasMaxLength(255).IsRequired();
            this.Property(d => d.Article).HasMaxLength(255).IsOptional();
            this.Property(d => d.ArticleName).HasMaxLength(255).IsOptional();
            this.Property(d => d.FileName).HasMaxLength(255).IsOptional();
            this.Property(d => d.FileFormat).HasMaxLength(255).IsOptional();
            this.Property(d => d.Version).HasMaxLength(255).IsOptional();
            this.Property(d => d.ComponentName).HasMaxLength(255).IsOptional();
            this.Property(d => d.ComponentVersion).HasMaxLength(255).IsOptional();
        }
    }
}
