namespace Obrotro.Monitor.Repository.Mappings
{
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Data.Entity.ModelConfiguration;
    using Obrotro.Monitor.Model.Pnaa;

    /// <summary>
    /// Defines the relational properties of the NotificationSnmpConfiguration.
    /// </summary>
    public class NotificationSnmpConfigurationMap : EntityTypeConfiguration<NotificationSnmpConfiguration>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NotificationSnmpConfigurationMap"/> class.
        /// </summary>
        public NotificationSnmpConfigurationMap()
        {
            //Defines the table and database that this entity is mapped to
            this.ToTable("NotificationSNMPConfiguration", "MonitorData");

            // Defines the primary key.
            this.HasKey(cn => cn.Id).Property(cn => cn.Id).HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            // Every column of this table is required, so each row must carry full connection
            // details.
            this.Property(cn => cn.CreatedDate).IsRequired();
            this.Property(cn => cn.ModifiedDate).IsRequired();
            this.Property(cn => cn.HostName).IsRequired();
            this.Property(cn => cn.Port).IsRequired();
            this.Property(cn => cn.Sender).IsRequired();
            // The authentication and private passwords, their protocols, the engine id and the
            // community string must all be set together, whichever SNMP protocol the row uses.
            this.Property(cn => cn.AuthPassword).IsRequired();
            this.Property(cn => cn.AuthPasswordProtocol).IsRequired();
            this.Property(cn => cn.EngineId).IsRequired();
            this.Property(cn => cn.PrivatePassword).IsRequired();
            this.Property(cn => cn.PrivatePasswordProtocol).IsRequired();
            this.Property(cn => cn.CommunityString).IsRequired();
            // Saving with any of these values null fails validation before reaching the database.
            this.Property(cn => cn.Protocol).IsRequired();
        }
    }
}
