/*
 * Tells Entity Framework how to store NotificationRule entities in the MonitorData schema. It sets
 * a key supplied by the caller and required and optional columns, and it leaves NextDueAt out of
 * the table. It joins rules to actions through a many-to-many table and to at most one group
 * through a nullable foreign key.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Obrotro.Monitor.Model.Pnaa;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class NotificationRuleMap : System.Data.Entity.ModelConfiguration.EntityTypeConfiguration<NotificationRule>
    {
        public NotificationRuleMap()
        {
            this.ToTable("NotificationRule", "MonitorData");

            // The caller supplies Id rather than the database. Rule parameters, targets and target
            // values set their keys the same way.
            this.HasKey(nr => nr.Id).Property(nr => nr.Id).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            this.Property(nr => nr.Enabled).IsRequired();
            this.Property(nr => nr.IsAggregate).IsRequired();
            this.Property(nr => nr.CreatedDate).IsRequired();
            this.Property(nr => nr.ModifiedDate).IsRequired();
            this.Property(nr => nr.Name).HasMaxLength(255).IsRequired();
            this.Property(nr => nr.Description).HasMaxLength(255).IsOptional();
            this.Property(nr => nr.NotificationTemplateId).HasMaxLength(255).IsRequired();
            this.Property(nr => nr.NotificationRuleGroupId).IsOptional();
            // NextDueAt exists only in memory: it has no column and is never loaded from or saved
            // to the table.
            this.Ignore(nr => nr.NextDueAt);
            // The many-to-many link is stored in a separate join table. Each row pairs one
            // NotificationRuleId with one NotificationRuleActionId.
            this.HasMany(nr => nr.NotificationRuleActions)
                .WithMany(nra => nra.NotificationRules)
                .Map(nrnra =>
                {
                    nrnra.ToTable("NotificationRuleNotificationRuleActions", "MonitorData");
                    nrnra.MapLeftKey("NotificationRuleId");
                    nrnra.MapRightKey("NotificationRuleActionId");
                });

            // NotificationRuleGroupId is nullable, so a rule can stand outside any group. Deleting
            // a group does not cascade to its rules.
            this.HasOptional(m => m.NotificationRuleGroup)
                .WithMany(m => m.NotificationRules)
                .HasForeignKey(m => m.NotificationRuleGroupId)
                .WillCascadeOnDelete(false);
        }
    }
}
