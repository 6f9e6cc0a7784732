namespace Obrotro.Monitor.Repository.Mappings
{
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Data.Entity.ModelConfiguration;
    using Obrotro.Monitor.Model.Pnaa;

    /// <summary>
    /// Defines the relational properties of the NotificationEmailAddress.
    /// </summary>
    public class NotificationEmailAddressMap : EntityTypeConfiguration<NotificationEmailAddress>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NotificationEmailAddressMap"/> class.
        /// </summary>
        public NotificationEmailAddressMap()
        {
            //Defines the table and database that this entity is mapped to
            this.ToTable("NotificationEmailAddress", "MonitorData");

            // Defines the primary key.
            this.HasKey(nea => nea.Id).Property(nea => nea.Id).HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);           
            // The created and modified dates and the address itself must be set on every save.
            this.Property(nea => nea.CreatedDate).IsRequired();
            this.Property(nea => nea.ModifiedDate).IsRequired();
            this.Property(nea => nea.EmailAddress).IsRequired();
            // A null NotificationActionEmailId lets an address exist without belonging to any
            // email action.
            this.Property(nea => nea.NotificationActionEmailId).IsOptional();

            // Cascade is switched off, so deleting an email action while addresses still point to
            // it fails at the database, unless those links are cleared first.
            this.HasOptional(nea => nea.NotificationActionEmail).WithMany(nae => nae.EmailAddresses).HasForeignKey(nea => nea.NotificationActionEmailId).WillCascadeOnDelete(false);
        }
    }
}
