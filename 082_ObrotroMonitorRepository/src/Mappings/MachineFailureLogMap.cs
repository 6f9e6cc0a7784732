/*
 * Maps MachineFailureLog entities to MonitorData.MachineFailureLog and ties each row to one
 * Machine through MachineId, listing it in that machine's MachineFailures collection.
 * FailureEndDate is the only optional column, so a row can be stored before its failure has an end
 * date.
 */
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model;
using System.ComponentModel.DataAnnotations.Schema;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class MachineFailureLogMap : EntityTypeConfiguration<MachineFailureLog>
    {
        public MachineFailureLogMap()
        {
            // Table & Column Mappings
            this.ToTable("MachineFailureLog", "MonitorData");
            // With DatabaseGeneratedOption.None the database does not generate Id, so the code
            // must set a unique value before saving, and a repeated Id makes the insert fail with
            // a key violation.
            this.HasKey(mfl => mfl.Id)
                .Property(mfl => mfl.Id)
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);

            this.Property(mfl => mfl.CreatedDate)
                .IsRequired();

            this.HasRequired(mfl => mfl.Machine)
                .WithMany(mfl => mfl.MachineFailures)
                .HasForeignKey(mfl => mfl.MachineId);

            this.Property(mfl => mfl.FaultState)
                .IsRequired();

            this.Property(mfl => mfl.LastDeregisteredCode)
                .IsRequired();

            this.Property(mfl => mfl.FailureStartDate)
                .IsRequired();

            this.Property(mfl => mfl.FailureEndDate)
                .IsOptional();
        }
    }
}
