/*
 * Configures how Entity Framework 6 maps Connection to MonitorData.Connection. Apart from the
 * database-generated key, the two audit dates and IsReconnect, every column configured here is
 * nullable, so a row can be saved with any of its client details, timestamps or durations unset.
 * Each connection must belong to a Session through SessionKey. Session.Connections is the inverse
 * collection, and WillCascadeOnDelete(true) means deleting a Session row deletes its connections
 * with it.
 */
using Obrotro.Monitor.Model.V1;
using System.Data.Entity.ModelConfiguration;

namespace Obrotro.Monitor.Repository.V1.Mappings
{
    public class ConnectionMap : EntityTypeConfiguration<Connection>
    {
        public ConnectionMap()
        {
            // Table & Column Mappings
            this.ToTable("Connection", "MonitorData");
            this.HasKey(se => se.Id);
            this.Property(se => se.Id).HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);

            // Properties
            this.Property(s => s.CreatedDate)
                .IsRequired();

            // Properties
            this.Property(s => s.ModifiedDate)
                .IsRequired();

            // Properties
            this.Property(s => s.ClientName)
                .HasMaxLength(255)
                .IsOptional();

            // The 255 limit matches ClientName and sets the column size, so longer strings do not
            // fit the column.
            this.Property(s => s.ClientAddress)
                .HasMaxLength(255)
                .IsOptional();

            this.Property(s => s.ClientVersion)
                .HasMaxLength(255)
                .IsOptional();

            this.Property(s => s.ConnectedViaHostName)
                .HasMaxLength(255)
                .IsOptional();

            // IP address columns are capped at 50 characters rather than 255, which is still
            // enough for the text form of an IPv4 or IPv6 address.
            this.Property(s => s.ConnectedViaIPAddress)
                .HasMaxLength(50)
                .IsOptional();

            // DisconnectCode and DisconnectDate are both optional, so a row can exist with neither
            // set, and one can be set without the other.
            this.Property(s => s.DisconnectCode)
                .IsOptional();

            this.Property(s => s.DisconnectDate)
                .IsOptional();

            // IsReconnect must always have a value, while the other flag, IsSecureIca, is nullable
            // and can be left unknown.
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

            // Protocol is limited to 8 characters, far shorter than the other strings, so any
            // longer protocol text will not fit the column.
            this.Property(s => s.Protocol)
                .HasMaxLength(8)
                .IsOptional();

            this.Property(s => s.LogOnStartDate)
               .IsOptional();

            this.Property(s => s.LogOnEndDate)
                .IsOptional();

            // Durations are stored in their own nullable columns beside the start/end pairs; this
            // mapping does not derive them from those dates.
            this.Property(s => s.BrokeringDuration)
                .IsOptional();

            this.Property(s => s.BrokeringDate)
                .IsOptional();

            this.Property(s => s.ClientSessionValidateDate)
                .IsOptional();

            this.Property(s => s.ServerSessionValidateDate)
                .IsOptional();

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

            // Each stage is a pair of nullable start and end columns, and nothing in this mapping
            // requires an end date to be present or to follow its start.
            this.Property(s => s.InteractiveEndDate)
                .IsOptional();

            // Relationships
            this.HasRequired(se => se.Session)
                .WithMany(s => s.Connections)
                .HasForeignKey(se => se.SessionKey)
                .WillCascadeOnDelete(true);
        }
    }
}
