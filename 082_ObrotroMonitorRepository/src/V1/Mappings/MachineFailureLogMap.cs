/*
 * Configures how Entity Framework 6 maps MachineFailureLog to MonitorData.MachineFailureLog. The
 * mapping sets a database-generated key and a required fault state, last deregistration code and
 * start date. Each record needs a Machine, and Machine.MachineFailures is the inverse collection
 * that lists its failure records.
 */
using Obrotro.Monitor.Model.V1;
using System.Data.Entity.ModelConfiguration;

namespace Obrotro.Monitor.Repository.V1.Mappings
{
    public class MachineFailureLogMap : EntityTypeConfiguration<MachineFailureLog>
    {
        public MachineFailureLogMap()
        {
            // Table & Column Mappings
            this.ToTable("MachineFailureLog", "MonitorData");
            this.HasKey(mfl => mfl.Id);
            this.Property(mfl => mfl.Id).HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);

            // Properties
            this.Property(mfl => mfl.CreatedDate)
                .IsRequired();

            // Relationships
            this.HasRequired(mfl => mfl.Machine)
                .WithMany(mfl => mfl.MachineFailures)
                .HasForeignKey(mfl => mfl.MachineId);

            this.Property(mfl => mfl.FaultState)
                .IsRequired();

            this.Property(mfl => mfl.LastDeregisteredCode)
                .IsRequired();

            this.Property(mfl => mfl.FailureStartDate)
                .IsRequired();

            // FailureEndDate is the only optional column configured here, so a failure row can be
            // stored with only its start recorded.
            this.Property(mfl => mfl.FailureEndDate)
                .IsOptional();
        }
    }
}
