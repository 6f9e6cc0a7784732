/*
 * Maps Session entities to the SessionV1 table in MonitorData, keyed by SessionKey, and links each
 * session to an optional user, machine, current connection and failure category.
 */
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model.V1;
using Obrotro.Monitor.Model.VShared;

namespace Obrotro.Monitor.Repository.V1.Mappings
{
    /// <summary>
    /// Entity Framework mapping class for Model Session
    /// </summary>
    public class SessionMap : EntityTypeConfiguration<Session>
    {
        public SessionMap()
        {
            this.ToTable("SessionV1", "MonitorData");
            this.HasKey(s => s.SessionKey);

            this.Property(s => s.CreatedDate).IsRequired();
            this.Property(s => s.ModifiedDate).IsRequired();
            this.Property(s => s.StartDate).IsOptional();
            this.Property<int>(s => s.LogOnDuration).IsOptional();
            this.Property(s => s.EndDate).IsOptional();
            this.Property<int>(s => s.ExitCode).IsOptional();
            // Session has no foreign key property for the failure; Entity Framework alone manages
            // the FailureId column, so code sets Failure rather than an id.
            this.HasOptional<ConnectionFailureCategory>(m => m.Failure).WithMany().Map(s => s.MapKey("FailureId"));
            this.Property(m => m.FailureDate).IsOptional();
            this.Property(s => s.ConnectionState).IsRequired();
            this.Property(s => s.ConnectionStateChangeDate).IsRequired();
            // UserMap declares this same link from the User side, so both must keep the same
            // optional shape.
            this.HasOptional(s => s.User).WithMany(u => u.Sessions).HasForeignKey(s => s.UserId);
            this.HasOptional(s => s.CurrentConnection).WithMany().HasForeignKey(s => s.CurrentConnectionId).WillCascadeOnDelete(false);
            this.HasOptional(s => s.Machine).WithMany(m => m.Sessions).HasForeignKey(s => s.MachineId);
        }
    }
}
