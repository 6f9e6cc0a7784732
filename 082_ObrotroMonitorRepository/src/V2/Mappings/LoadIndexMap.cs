/*
 * Maps LoadIndex onto the MonitorData.LoadIndex table with Entity Framework's fluent API. Each row
 * has a database-generated key, a required overall index and optional per-resource readings, and
 * it belongs to exactly one Machine.
 */
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model.V2;

namespace Obrotro.Monitor.Repository.V2.Mappings
{
    // EntityTypeConfiguration for LoadIndex entity
    public class LoadIndexMap : EntityTypeConfiguration<LoadIndex>
    {
        public LoadIndexMap()
        {
            ToTable("LoadIndex", "MonitorData");
            HasKey(r => r.Id)
                .Property(r => r.Id).HasDatabaseGeneratedOption(
                    System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);

            Property(r => r.CreatedDate).IsRequired();
            // ModifiedDate gets no column, so it is neither saved nor loaded for these rows.
            Ignore(r => r.ModifiedDate);

            Property(r => r.EffectiveLoadIndex).IsRequired();
            Property(r => r.Cpu).IsOptional();
            Property(r => r.Memory).IsOptional();
            Property(r => r.Disk).IsOptional();
            Property(r => r.Network).IsOptional();
            Property(r => r.SessionCount).IsOptional();

            // Being required, MachineId is non-nullable, and Machine.LoadIndex holds the inverse
            // collection of readings.
            HasRequired(r => r.Machine)
                .WithMany(m => m.LoadIndex)
                .HasForeignKey(dg => dg.MachineId);
        }
    }
}
