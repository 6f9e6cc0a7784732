/*
 * Tells Entity Framework how to store Notification entities in the MonitorData schema. It sets the
 * key and the required dates and priority, and it requires every notification to reference both a
 * NotificationTarget and a NotificationRule.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Obrotro.Monitor.Model.Pnaa;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class NotificationMap : System.Data.Entity.ModelConfiguration.EntityTypeConfiguration<Notification>
    {
        public NotificationMap()
        {
            this.ToTable("Notification", "MonitorData");

            this.HasKey(cn => cn.Id);
            this.Property(cn => cn.CreatedDate).IsRequired();
            this.Property(cn => cn.ModifiedDate).IsRequired();

            // These four timestamps may be saved empty, while the created, modified and priority
            // columns may not.
            this.Property(cn => cn.FirstTimeConditionTrue).IsOptional();
            this.Property(cn => cn.FirstTimeNotificationTriggered).IsOptional();
            this.Property(cn => cn.LastTimeConditionTrue).IsOptional();
            this.Property(cn => cn.LastReannouncementTime).IsOptional();

            // Both links are required, so a Notification cannot be saved without a target and a
            // rule.
            this.HasRequired(cn => cn.NotificationTarget);
            this.HasRequired(cn => cn.NotificationRule);

            this.Property(cn => cn.NotificationPriority).IsRequired();
        }
    }
}
