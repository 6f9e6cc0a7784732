/*
 * Maps the log that links machines to hotfixes in MonitorData.MachineHotfixLog. Each row has a
 * database-generated key, a change type and current state, and required links to one Hotfix and
 * one Machine.
 */
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using System.Data.Entity.ModelConfiguration.Configuration;

namespace Obrotro.Monitor.Repository.Mappings
{
    internal class MachineHotfixLogMap : EntityTypeConfiguration<MachineHotfixLog>
    {
        public MachineHotfixLogMap()
        {
            this.ToTable("MachineHotfixLog", "MonitorData");
            this.HasKey(hk => hk.Id)
                .Property(hk => hk.Id)
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);

            this.Property(m => m.MachineId).IsRequired();
            this.Property(h => h.HotfixId).IsRequired();
            this.Property(d => d.ChangeType).IsRequired();
            this.Property(d => d.CurrentState).IsRequired();
            // WillCascadeOnDelete() makes deleting a Hotfix or a Machine also delete its log rows.
            // The WithMany lambdas expose these rows as MachineHotfixLogs on both sides.
            this.HasRequired(se => se.Hotfix).WithMany(s => s.MachineHotfixLogs).HasForeignKey(se => se.HotfixId).WillCascadeOnDelete();
            this.HasRequired(se => se.Machine).WithMany(s => s.MachineHotfixLogs).HasForeignKey(se => se.MachineId).WillCascadeOnDelete();
        }
    }
}
