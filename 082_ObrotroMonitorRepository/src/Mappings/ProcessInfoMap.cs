/*
 * Maps process records to MonitorData.ProcessInfo: each row gets a database-generated ProcessKey,
 * must belong to a machine, may belong to a session, and carries the child collections used by the
 * utilization summaries.
 */
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model;
using System.ComponentModel.DataAnnotations.Schema;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class ProcessInfoMap : EntityTypeConfiguration<ProcessInfo>
    {
        public ProcessInfoMap()
        {
            // Table name
            this.ToTable("ProcessInfo", "MonitorData");
            this.HasKey(s => s.ProcessKey);

            // ProcessKey rather than ProcessId is the key, so several rows may share the same
            // ProcessId.
            this.Property(s => s.ProcessKey).HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            this.Property(s => s.ProcessId).IsRequired();
            this.Property(s => s.ProcessName).IsRequired();
            this.Property(s => s.ProcessCreationDate).IsRequired();
            this.Property(s => s.ApplicationName).IsOptional();
            this.Property(s => s.SessionId).IsOptional();
            this.Property(s => s.MachineId).IsRequired();

            // Optional relation: a null SessionId leaves the process without a session.
            this.HasOptional(r => r.Session)
                .WithMany(m => m.Processes)
                .HasForeignKey(g => g.SessionId);

            // Required relation: MachineId must reference an existing machine.
            this.HasRequired(r => r.Machine)
                .WithMany(m => m.ProcessInfo)
                .HasForeignKey(g => g.MachineId);
        }
    }
}
