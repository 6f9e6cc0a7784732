namespace Obrotro.Monitor.Repository.Mappings
{
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Data.Entity.ModelConfiguration;
    using Obrotro.Monitor.Model.Pnaa;

    /// <summary>
    /// Defines the relational properties of the NotificationEmailServerConfiguration.
    /// </summary>
    public class NotificationEmailServerConfigurationMap : EntityTypeConfiguration<NotificationEmailServerConfiguration>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NotificationEmailServerConfigurationMap"/> class.
        /// </summary>
        public NotificationEmailServerConfigurationMap()
        {
            //Defines the table and database that this entity is mapped to
            this.ToTable("NotificationEmailServerConfiguration", "MonitorData");

            // Defines the primary key.
            this.HasKey(cn => cn.Id).Property(cn => cn.Id).HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            // The created and modified dates must both be set on every save.
            this.Property(cn => cn.CreatedDate).IsRequired();
            this.Property(cn => cn.ModifiedDate).IsRequired();
            this.Property(cn => cn.Protocol).IsRequired();
            this.Property(cn => cn.HostName).IsRequired();
            this.Property(cn => cn.Port).IsRequired();
            this.Property(cn => cn.Sender).IsRequired();
            // RequiresAuthentication is stored for every row, while UserName may be null, so
            // credentials are present only where a row supplies them.
            this.Property(cn => cn.RequiresAuthentication).IsRequired();
            // This later call overrides the IsRequired on Sender above, because Entity Framework
            // applies the last configuration for a property, so Sender ends up optional.
            this.Property(cn => cn.Sender).IsOptional();
            this.Property(cn => cn.UserName).IsOptional();
        }
    }
}
