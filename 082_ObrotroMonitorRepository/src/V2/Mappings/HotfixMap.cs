/*
 * Maps Hotfix to MonitorData.Hotfix with Id as key. Only Name must be present, and every text
 * column, required or not, is capped at 255 characters.
 */
namespace Obrotro.Monitor.Repository.V2.Mappings
{
    using Obrotro.Monitor.Model.V2;
    using System.Data.Entity.ModelConfiguration;

    public class HotfixMap : EntityTypeConfiguration<Hotfix>
    {
        public HotfixMap()
        {
            ToTable("Hotfix", "MonitorData");
            HasKey(m => m.Id);
            // HasMaxLength sets the column size, so a longer value cannot be saved as it is.
            Property(d => d.Name).HasMaxLength(255).IsRequired();
            Property(d => d.Article).HasMaxLength(255).IsOptional();
            Property(d => d.ArticleName).HasMaxLength(255).IsOptional();
            Property(d => d.FileName).HasMaxLength(255).IsOptional();
            Property(d => d.FileFormat).HasMaxLength(255).IsOptional();
            Property(d => d.Version).HasMaxLength(255).IsOptional();
            Property(d => d.ComponentName).HasMaxLength(255).IsOptional();
            Property(d => d.ComponentVersion).HasMaxLength(255).IsOptional();
        }
    }
}
