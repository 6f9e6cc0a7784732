/*
 * Maps Session rows keyed by SessionKey, holding timing, exit code and connection state. Each
 * session has optional links to a User, a Machine, a current connection and a failure.
 */
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model.V2;
using Obrotro.Monitor.Model.VShared;

namespace Obrotro.Monitor.Repository.V2.Mappings
{
    public class SessionMap : EntityTypeConfiguration<Session>
    {
        public SessionMap()
        {
            ToTable("Session", "MonitorData");

            HasKey(s => s.SessionKey);

            Property(s => s.CreatedDate).IsRequired();

            Property(s => s.ModifiedDate).IsRequired();

            Property(s => s.StartDate).IsOptional();
            Property(s => s.LogOnDuration).IsOptional();
            Property(s => s.EndDate).IsOptional();
            Property(s => s.ExitCode).IsOptional();
            // Session has no key property for Failure. MapKey adds a FailureId column to the
            // table, which Entity Framework fills only from the Failure navigation.
            HasOptional(m => m.Failure)
                .WithMany()
                .Map(s => s.MapKey(new [] { "FailureId" }));

            Property(m => m.FailureDate).IsOptional();
            Property(s => s.ConnectionState).IsRequired();
            Property(s => s.ConnectionStateChangeDate).IsRequired();
            Property(s => s.SessionType).IsRequired();

            HasOptional(s => s.User)
                .WithMany(u => u.Sessions)
                .HasForeignKey(s => s.UserId);

            // Without cascade, a connection row cannot be deleted while a session still lists it
            // as current.
            HasOptional(s => s.CurrentConnection)
                .WithMany()
                .HasForeignKey(s => s.CurrentConnectionId)
                .WillCascadeOnDelete(false);

            // The link is optional, so MachineId may be null and a session can exist without a
            // machine.
            HasOptional(s => s.Machine)
                .WithMany(m => m.Sessions)
                .HasForeignKey(s => s.MachineId);

            Property(s => s.IsAnonymous).IsRequired();
        }
    }
}
