/*
 * Configures how Entity Framework 6 maps LoadIndex samples to MonitorData.LoadIndex. The mapping
 * sets a database-generated key, a required effective load index, and nullable per-resource
 * readings and session count. Each sample needs a Machine, and Machine.LoadIndex is the inverse
 * collection.
 */
using Obrotro.Monitor.Model.V1;
using System.Data.Entity.ModelConfiguration;

namespace Obrotro.Monitor.Repository.V1.Mappings
{
    public class LoadIndexMap : EntityTypeConfiguration<LoadIndex>
    {
        public LoadIndexMap()
        {
            // Table & Column Mappings
            this.ToTable("LoadIndex", "MonitorData");
            this.HasKey(r => r.Id);
            this.Property(r => r.Id).HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);

            // Properties
            this.Property(r => r.CreatedDate)
                .IsRequired();

            // ModifiedDate has no column, so any value set on it is neither saved nor loaded.
            this.Ignore(r => r.ModifiedDate);

            this.Property(r => r.EffectiveLoadIndex)
                .IsRequired();

            this.Property(r => r.Cpu)
                .IsOptional();

            this.Property(r => r.Memory)
                .IsOptional();

            this.Property(r => r.Disk)
                .IsOptional();

            this.Property(r => r.Network)
                .IsOptional();

            this.Property(r => r.SessionCount)
                .IsOptional();

            // MachineId must name an existing machine row, or the insert fails the foreign key.
            this.HasRequired(r => r.Machine)
                .WithMany(m => m.LoadIndex)
                .HasForeignKey(dg => dg.MachineId);
        }
    }
}
