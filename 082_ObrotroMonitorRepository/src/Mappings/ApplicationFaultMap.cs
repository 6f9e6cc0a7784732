using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model;

namespace Obrotro.Monitor.Repository.Mappings
{
    /// <summary>
    /// Maps application faults to MonitorData.ApplicationFault; it mirrors the error mapping, with
    /// FaultReportedDate in place of ErrorReportedDate.
    /// </summary>
    public class ApplicationFaultMap : EntityTypeConfiguration<ApplicationFault>
    {
        public ApplicationFaultMap()
        {
            this.ToTable("ApplicationFault", "MonitorData");

            this.HasKey(c => c.Id);

            this.Property(c => c.ProcessName).HasMaxLength(255);// 255 is a magic number. This is sourced from the DB schema.
            this.Property(c => c.FaultingApplicationPath);
            this.Property(c => c.FaultReportedDate).IsRequired();
            this.Property(c => c.Version).HasMaxLength(255); // 255 is a magic number. This is sourced from the DB schema.
            this.Property(c => c.Description);
            this.Property(c => c.BrowserNames).IsRequired();
            this.Property(c => c.SessionKey).IsRequired();

            // Relationship with Session
            this.HasRequired(se => se.Session).WithMany(s => s.ApplicationFaults).HasForeignKey(se => se.SessionKey).WillCascadeOnDelete();
            // No cascade option is set for the machine link, while the session link cascades, so
            // removing a session deletes its faults.
            this.HasRequired(r => r.Machine).WithMany(m => m.ApplicationFaults).HasForeignKey(g => g.MachineId);
        }
    }
}
