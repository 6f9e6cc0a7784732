/*
 * Tells Entity Framework how to store NotificationRuleTargetValue entities in the MonitorData
 * schema. Each value row has a key supplied by the caller and a required value of at most 255
 * characters, and it belongs to exactly one NotificationRuleTarget.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Obrotro.Monitor.Model.Pnaa;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class NotificationRuleTargetValueMap : System.Data.Entity.ModelConfiguration.EntityTypeConfiguration<NotificationRuleTargetValue>
    {
        public NotificationRuleTargetValueMap()
        {
            this.ToTable("NotificationRuleTargetValue", "MonitorData");

            // Because Id is not generated by the database, it must be set before each insert.
            this.HasKey(nrac => nrac.Id).Property(nrac => nrac.Id).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            this.Property(nrac => nrac.CreatedDate).IsRequired();
            this.Property(nrac => nrac.ModifiedDate).IsRequired();
            this.Property(nrac => nrac.Value).HasMaxLength(255).IsRequired();

            // A value cannot exist without its target. Deleting the target deletes its values, so
            // deleting a rule cascades from the rule to its targets and then to their values.
            this.HasRequired(nrtv => nrtv.NotificationRuleTarget)
                .WithMany(nrt => nrt.NotificationRuleTargetValues)
                .HasForeignKey(nrtv => nrtv.NotificationRuleTargetId)
                .WillCascadeOnDelete();
        }
    }
}
