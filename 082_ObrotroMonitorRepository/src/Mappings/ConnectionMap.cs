/*
 * Maps Connection entities to MonitorData.Connection and ties each one to a single Session through
 * SessionKey. The database assigns Id on insert, and the client and route text columns get fixed
 * length caps. Almost every timing column, from brokering through the interactive phase, is
 * nullable, so a row can be saved while those times are still unknown.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class ConnectionMap : EntityTypeConfiguration<Connection>
    {
        public ConnectionMap()
        {
            // Table & Column Mappings
            this.ToTable("Connection", "MonitorData");
            // With Identity, SQL Server generates Id, so any value set in code before SaveChanges
            // is ignored, and EF writes the generated number back into the entity after the
            // insert.
            this.HasKey(se => se.Id)
                .Property(se => se.Id)
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);

            this.Property(s => s.CreatedDate)
                .IsRequired();
            
            this.Property(s => s.ModifiedDate)
                .IsRequired();
            
            this.Property(s => s.ClientName)
                .HasMaxLength(255)
                .IsOptional();
            
            this.Property(s => s.ClientAddress)
                .HasMaxLength(255)
                .IsOptional();
            
            this.Property(s => s.ClientVersion)
                .HasMaxLength(255)
                .IsOptional();
            
            this.Property(s => s.ClientPlatform)
                .HasMaxLength(255)
                .IsOptional();
            
            this.Property(s => s.ConnectedViaHostName)
                .HasMaxLength(255)
                .IsOptional();
            
            // IP address columns allow 50 characters, which is more than the 45 that the longest
            // text form of an IPv6 address needs and less than the 255 used for host names.
            this.Property(s => s.ConnectedViaIPAddress)
                .HasMaxLength(50)
                .IsOptional();
            
            this.Property(s => s.DisconnectCode)
                .IsOptional();
            
            this.Property(s => s.DisconnectDate)
                .IsOptional();

            this.Property(s => s.IsReconnect)
                .IsRequired();

            this.Property(s => s.LaunchedViaHostName)
                .HasMaxLength(255)
                .IsOptional();

            this.Property(s => s.LaunchedViaIPAddress)
                .HasMaxLength(50)
                .IsOptional();

            this.Property(s => s.IsSecureIca)
                .IsOptional();

            // Protocol is capped at 8 characters, and EF validation rejects a longer string on
            // save rather than cutting it off.
            this.Property(s => s.Protocol)
                .HasMaxLength(8)
                .IsOptional();

            // Each start and end column is optional on its own, so a row may hold a start without
            // an end, and nothing in this mapping checks that an end comes after its start.
            this.Property(s => s.LogOnStartDate)
                .IsOptional();

            this.Property(s => s.LogOnEndDate)
                .IsOptional();

            // Durations are stored in their own optional columns next to the start and end pairs,
            // and this mapping does not derive them from those dates.
            this.Property(s => s.BrokeringDuration)
                .IsOptional();

            this.Property(s => s.BrokeringDate)
                .IsOptional();

            this.Property(s => s.ClientSessionValidateDate)
                .IsOptional();

            this.Property(s => s.ServerSessionValidateDate)
                .IsOptional();

            // The VM start, HDX, GPO, log-on script, profile load and interactive phases all
            // follow the same pattern of a nullable start date and a nullable end date.
            this.Property(s => s.VMStartStartDate)
                .IsOptional();
            
            this.Property(s => s.VMStartEndDate)
                .IsOptional();

            this.Property(s => s.EstablishmentDate)
                .IsOptional();

            this.Property(s => s.HdxStartDate)
                .IsOptional();

            this.Property(s => s.HdxEndDate)
                .IsOptional();

            this.Property(s => s.AuthenticationDuration)
                .IsOptional();

            this.Property(s => s.GpoStartDate)
                .IsOptional();

            this.Property(s => s.GpoEndDate)
                .IsOptional();

            this.Property(s => s.LogOnScriptsStartDate)
                .IsOptional();

            this.Property(s => s.LogOnScriptsEndDate)
                .IsOptional();

            this.Property(s => s.ProfileLoadStartDate)
                .IsOptional();

            this.Property(s => s.ProfileLoadEndDate)
                .IsOptional();

            this.Property(s => s.InteractiveStartDate)
                .IsOptional();

            this.Property(s => s.InteractiveEndDate)
                .IsOptional();

            // Relationships
            this.HasRequired(se => se.Session)
                .WithMany(s => s.Connections)
                .HasForeignKey(se => se.SessionKey)
                .WillCascadeOnDelete();                        // Cascade on delete Session.
        }
    }
}
