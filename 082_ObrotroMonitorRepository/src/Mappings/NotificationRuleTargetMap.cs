/*
 * Tells Entity Framework how to store NotificationRuleTarget entities in the MonitorData schema.
 * Each target has a key supplied by the caller, a required name and a target type, and it belongs
 * to exactly one NotificationRule.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Obrotro.Monitor.Model.Pnaa;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class NotificationRuleTargetMap : System.Data.Entity.ModelConfiguration.EntityTypeConfiguration<NotificationRuleTarget>
    {
        public NotificationRuleTargetMap()
        {
            this.ToTable("NotificationRuleTarget", "MonitorData");

            // The caller assigns Id, because the database does not generate it.
            this.HasKey(nrt => nrt.Id).Property(nrt => nrt.Id).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            this.Property(nrt => nrt.CreatedDate).IsRequired();
            this.Property(nrt => nrt.ModifiedDate).IsRequired();
            this.Property(nrt => nrt.Name).IsRequired();
            this.Property(nrt => nrt.NotificationRuleTargetType).IsRequired();

            // Each target must reference a rule. Deleting the rule removes its targets, and
            // through the target value mapping it also removes their values.
            this.HasRequired(nrt => nrt.NotificationRule)
                .WithMany(nr => nr.NotificationRuleTargets)
                .HasForeignKey(nrt => nrt.NotificationRuleId)
                .WillCascadeOnDelete();
        }
    }
}
