/*
 * Describes how Connection is stored in MonitorData.Connection: an identity key, audit dates,
 * client and route details, and a run of optional timestamps and durations for the stages of
 * setting up a connection. Every connection belongs to one Session, is listed in
 * Session.Connections, and is deleted along with it.
 */
namespace Obrotro.Monitor.Repository.V2.Mappings
{
    using Obrotro.Monitor.Model.V2;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Data.Entity.ModelConfiguration;

    public class ConnectionMap : EntityTypeConfiguration<Connection>
    {
        public ConnectionMap()
        {
            //Mapping the table
            ToTable("Connection", "MonitorData");
            //Mapping the key
            HasKey(se => se.Id)
                .Property(se => se.Id)
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);

            Property(s => s.CreatedDate).IsRequired();
            Property(s => s.ModifiedDate).IsRequired();

            // Host name and version fields allow 255 characters, while the IP address fields allow
            // 50, enough for the longest text form of an IPv6 address (45 characters).
            Property(s => s.ClientName).HasMaxLength(255).IsOptional();
            Property(s => s.ClientAddress).HasMaxLength(255).IsOptional();
            Property(s => s.ClientVersion).HasMaxLength(255).IsOptional();
            Property(s => s.ConnectedViaHostName).HasMaxLength(255).IsOptional();
            Property(s => s.ConnectedViaIPAddress).HasMaxLength(50).IsOptional();
            Property(s => s.DisconnectCode).IsOptional();
            Property(s => s.DisconnectDate).IsOptional();
            // IsReconnect is the only client or route detail that must be set; the others may be
            // null.
            Property(s => s.IsReconnect).IsRequired();
            Property(s => s.LaunchedViaHostName).HasMaxLength(255).IsOptional();
            Property(s => s.LaunchedViaIPAddress).HasMaxLength(50).IsOptional();
            Property(s => s.IsSecureIca).IsOptional();
            // Protocol is capped at 8 characters, so a longer value cannot be stored in this
            // column.
            Property(s => s.Protocol).HasMaxLength(8).IsOptional();

            // Every stage timestamp and duration below is optional, so a stage that is not
            // recorded stays null and a Start/End pair may have only one side filled.
            Property(s => s.LogOnStartDate).IsOptional();
            Property(s => s.LogOnEndDate).IsOptional();
            Property(s => s.BrokeringDuration).IsOptional();
            Property(s => s.BrokeringDate).IsOptional();
            Property(s => s.ClientSessionValidateDate).IsOptional();
            Property(s => s.ServerSessionValidateDate).IsOptional();
            Property(s => s.VMStartStartDate).IsOptional();
            Property(s => s.VMStartEndDate).IsOptional();
            Property(s => s.EstablishmentDate).IsOptional();
            Property(s => s.HdxStartDate).IsOptional();
            Property(s => s.HdxEndDate).IsOptional();
            Property(s => s.AuthenticationDuration).IsOptional();
            Property(s => s.GpoStartDate).IsOptional();
            Property(s => s.GpoEndDate).IsOptional();
            Property(s => s.LogOnScriptsStartDate).IsOptional();
            Property(s => s.LogOnScriptsEndDate).IsOptional();
            Property(s => s.ProfileLoadStartDate).IsOptional();
            Property(s => s.ProfileLoadEndDate).IsOptional();
            Property(s => s.InteractiveStartDate).IsOptional();
            Property(s => s.InteractiveEndDate).IsOptional();

            HasRequired(se => se.Session)
                .WithMany(s => s.Connections)
                .HasForeignKey(se => se.SessionKey)
                .WillCascadeOnDelete();

        }
    }
}
