/*
 * Maps probe stages to MonitorData.ProbeStage, with a database-generated Id and a required name of
 * up to 50 characters.
 */
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model;
using System.ComponentModel.DataAnnotations.Schema;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class ProbeStageMap : EntityTypeConfiguration<ProbeStage>
    {
        public ProbeStageMap()
        {
            // Table name
            this.ToTable("ProbeStage", "MonitorData");
            this.HasKey(t => t.Id);
            // The database assigns Id on insert, and EF reads it back after saving.
            this.Property(p => p.Id).HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            this.Property(p => p.Name).IsRequired().HasMaxLength(50);
        }
    }
}
