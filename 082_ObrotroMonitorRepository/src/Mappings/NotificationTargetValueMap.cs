namespace Obrotro.Monitor.Repository.Mappings
{
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Data.Entity.ModelConfiguration;
    using Obrotro.Monitor.Model.Pnaa;

    /// <summary>
    /// Defines the relational properties of the NotificationTargetValue.
    /// </summary>
    public class NotificationTargetValueMap : EntityTypeConfiguration<NotificationTargetValue>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NotificationTargetValueMap"/> class.
        /// </summary>
        public NotificationTargetValueMap()
        {
            //Defines the table and database that this entity is mapped to
            this.ToTable("NotificationTargetValue", "MonitorData");

            // Defines the primary key.
            this.HasKey(nrac => nrac.Id).Property(nrac => nrac.Id).HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);            
            // Both audit dates must be set on every save.
            this.Property(nrac => nrac.CreatedDate).IsRequired();
            this.Property(nrac => nrac.ModifiedDate).IsRequired();
            // Values longer than 255 characters fail validation, so this limit must track the
            // column width.
            this.Property(nrac => nrac.Value).IsRequired().HasMaxLength(255);

            // Deleting a notification target deletes all of its values with it.
            this.HasRequired(nrtv => nrtv.NotificationTarget).WithMany(nrt => nrt.NotificationTargetValues).HasForeignKey(nrtv => nrtv.NotificationTargetId).WillCascadeOnDelete();
        }
    }
}
