/*
 * Tells Entity Framework how to store NotificationLog entities in the MonitorData schema. It sets
 * the key and the required date, state and priority columns. It links each log to an optional
 * Notification and a required NotificationTarget.
 */
using Obrotro.Monitor.Model.Pnaa;
using System.ComponentModel.DataAnnotations.Schema;


namespace Obrotro.Monitor.Repository.Mappings
{
    public class NotificationLogMap : System.Data.Entity.ModelConfiguration.EntityTypeConfiguration<NotificationLog>
    {
        public NotificationLogMap()
        {
            this.ToTable("NotificationLog", "MonitorData");

            this.HasKey(hn => hn.Id);
            this.Property(hn => hn.CreatedDate).IsRequired();
            this.Property(hn => hn.ModifiedDate).IsRequired();
            this.Property(hn => hn.NotificationState).IsRequired();
            this.Property(hn => hn.NotificationStateChangeDate).IsRequired();
            this.Property(hn => hn.IsReannouncement).IsRequired();

            // The link to Notification is optional, so NotificationId may be empty. With cascade
            // off, deleting a Notification in the database does not also delete its log rows.
            this.HasOptional(hn => hn.Notification)
                .WithMany(h => h.NotificationLogs)     // one Notification can have multiple NotificationLogs                    
                .HasForeignKey(h => h.NotificationId)
                .WillCascadeOnDelete(false);

            // Every log needs a NotificationTarget, but no inverse collection is named here.
            this.HasRequired(cn => cn.NotificationTarget);
            this.Property(hn => hn.NotificationPriority).IsRequired();
        }
    }
}
