/*
 * Maps the Session entity with Entity Framework code-first configuration onto the
 * MonitorData.Session table, keyed by SessionKey. It marks which columns are NOT NULL and which
 * may be null, and wires four optional links: Failure, User, CurrentConnection and Machine. The
 * User and Machine links name their inverse Sessions collections, while Failure and
 * CurrentConnection are one-way.
 */
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.VShared;
using System.Linq;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class SessionMap : EntityTypeConfiguration<Session>
    {
        public SessionMap()
        {
            // Primary Key
            this.ToTable("Session", "MonitorData");
            this.HasKey(s => s.SessionKey);

            // CreatedDate and ModifiedDate must be set before saving, because these columns are
            // NOT NULL.
            this.Property(s => s.CreatedDate)
                .IsRequired();
            this.Property(s => s.ModifiedDate)
                .IsRequired();

            // StartDate, LogOnDuration and EndDate may be null, so a session that has not started
            // or ended can still be stored.
            this.Property(s => s.StartDate)
                .IsOptional();

            this.Property(s => s.LogOnDuration)
                .IsOptional();

            this.Property(s => s.EndDate)
                .IsOptional();

            this.Property(s => s.ExitCode)
                .IsOptional();

            #region Failure
            // Failure
            this.HasOptional(m => m.Failure)
               .WithMany()
               .Map(s =>
               {
                   // The FailureId column exists only in the table, with no matching property on
                   // Session; the link is read and written through the Failure navigation alone.
                   s.MapKey("FailureId");
               });
            #endregion Failure  

            this.Property(m => m.FailureDate)
                .IsOptional();

            this.Property(s => s.ConnectionState)
                .IsRequired();

            this.Property(s => s.ConnectionStateChangeDate)
                .IsRequired();

            this.Property(s => s.SessionType)
                .IsRequired();

            #region User
            // UserId may be null, so a session can exist without a user; UserMap configures the
            // same link from the user's side, so the two must agree.
            this.HasOptional(s => s.User)
                .WithMany(u => u.Sessions)
                .HasForeignKey(s => s.UserId);
            #endregion User

            #region CurrentConnection
            //Entity Framework may not be able to select current connection from connections; hence we are explicitly querying it when needed.
            this.HasOptional(s => s.CurrentConnection)
                .WithMany()
                .HasForeignKey(s => s.CurrentConnectionId)
                .WillCascadeOnDelete(false);
            #endregion CurrentConnection

            #region Machine
            // MachineId may be null; Machine.Sessions is the inverse collection.
            this.HasOptional(s => s.Machine)
                .WithMany(m => m.Sessions)
                .HasForeignKey(s => s.MachineId);
            #endregion Machine
            
            this.Property(s => s.IsAnonymous)
                .IsRequired();

            this.Property(s => s.SessionIdleTime)
                .IsOptional();
        }
    }
}
