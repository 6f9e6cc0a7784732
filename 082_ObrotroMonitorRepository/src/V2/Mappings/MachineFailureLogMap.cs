/*
 * Maps MachineFailureLog rows, each recording one failure period of a Machine together with its
 * fault state and last deregistration code.
 */
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model.V2;

namespace Obrotro.Monitor.Repository.V2.Mappings
{
    public class MachineFailureLogMap : EntityTypeConfiguration<MachineFailureLog>
    {
        public MachineFailureLogMap()
        {
            ToTable("MachineFailureLog", "MonitorData");
            HasKey(mfl => mfl.Id)
                .Property(mfl => mfl.Id).HasDatabaseGeneratedOption(
                    System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);

            Property(mfl => mfl.CreatedDate).IsRequired();

            // Because the relationship is required, MachineId is non-nullable, and
            // Machine.MachineFailures is the inverse collection.
            HasRequired(mfl => mfl.Machine)
                .WithMany(mfl => mfl.MachineFailures)
                .HasForeignKey(mfl => mfl.MachineId);

            Property(mfl => mfl.FaultState).IsRequired();
            Property(mfl => mfl.LastDeregisteredCode).IsRequired();
            Property(mfl => mfl.FailureStartDate).IsRequired();
            // Only the end date may be null, so a row can exist with a start but no end yet.
            Property(mfl => mfl.FailureEndDate).IsOptional();
        }
    }
}
