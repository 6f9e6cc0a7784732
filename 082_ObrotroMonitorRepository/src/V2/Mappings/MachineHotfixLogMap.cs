/*
 * Maps MachineHotfixLog as the link between a Machine and a Hotfix. Each row records a change type
 * and current state for one hotfix on one machine.
 */
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model.V2;

namespace Obrotro.Monitor.Repository.V2.Mappings
{
    /// <summary>
    /// It is internal, so only code in this assembly can register it.
    /// </summary>
    internal class MachineHotfixLogMap : EntityTypeConfiguration<MachineHotfixLog>
    {
        public MachineHotfixLogMap()
        {
            ToTable("MachineHotfixLog", "MonitorData");
            HasKey(hk => hk.Id)
                .Property(hk => hk.Id).HasDatabaseGeneratedOption(
                    System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);
            Property(m => m.MachineId).IsRequired();
            Property(h => h.HotfixId).IsRequired();
            Property(d => d.ChangeType).IsRequired();
            Property(d => d.CurrentState).IsRequired();
            // Both foreign keys cascade, so deleting either a Hotfix or a Machine also deletes its
            // log rows.
            HasRequired(se => se.Hotfix)
                .WithMany(s => s.MachineHotfixLogs)
                .HasForeignKey(se => se.HotfixId)
                .WillCascadeOnDelete();
            HasRequired(se => se.Machine)
                .WithMany(s => s.MachineHotfixLogs)
                .HasForeignKey(se => se.MachineId)
                .WillCascadeOnDelete();
        }
    }
}
