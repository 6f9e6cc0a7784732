using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model;

namespace Obrotro.Monitor.Repository.Mappings
{
    /// <summary>
    /// Maps application errors to the MonitorData.ApplicationError table, tied to both the session
    /// and the machine it was reported on.
    /// </summary>
    public class ApplicationErrorMap : EntityTypeConfiguration<ApplicationError>
    {
        public ApplicationErrorMap()
        {
            this.ToTable("ApplicationError", "MonitorData");

            this.HasKey(c => c.Id);

            this.Property(c => c.ProcessName).HasMaxLength(255); // 255 is a magic number. This is sourced from the DB schema.
            this.Property(c => c.FaultingApplicationPath);
            this.Property(c => c.ErrorReportedDate).IsRequired();
            this.Property(c => c.Version).HasMaxLength(255);  // 255 is a magic number. This is sourced from the DB schema.   
            this.Property(c => c.Description);
            this.Property(c => c.BrowserNames).IsRequired();
            this.Property(c => c.SessionKey).IsRequired();


            // Relationship with Session
            this.HasRequired(se => se.Session).WithMany(s => s.ApplicationErrors).HasForeignKey(se => se.SessionKey).WillCascadeOnDelete();
            // Unlike the session link, this one sets no cascade option here, so whether deleting a
            // machine removes its errors depends on Entity Framework's convention for required
            // relationships.
            this.HasRequired(r => r.Machine).WithMany(m => m.ApplicationErrors).HasForeignKey(g => g.MachineId);
        }
    }
}
