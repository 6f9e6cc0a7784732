namespace Obrotro.Monitor.Repository.Mappings
{
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Data.Entity.ModelConfiguration;
    using Obrotro.Monitor.Model.Pnaa;

    /// <summary>
    /// Defines the relational properties of the NotificationActionEmail.
    /// </summary>
    public class NotificationActionEmailMap : EntityTypeConfiguration<NotificationActionEmail>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NotificationActionEmailMap"/> class.
        /// </summary>
        public NotificationActionEmailMap()
        {
            //Defines the table and database that this entity is mapped to
            this.ToTable("NotificationActionEmail", "MonitorData");

            // Defines the primary key.
            this.HasKey(nae => nae.Id).Property(nrt => nrt.Id).HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            // Both audit dates must be set on every save.
            this.Property(nae => nae.CreatedDate).IsRequired();
            this.Property(nae => nae.ModifiedDate).IsRequired();

            // Relationship with NotificationEmailServerConfiguration
            this.HasRequired(nae => nae.ServerConfiguration);
        }
    }
}
