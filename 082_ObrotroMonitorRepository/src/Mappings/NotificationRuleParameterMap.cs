/*
 * Tells Entity Framework how to store NotificationRuleParameter entities in the MonitorData
 * schema. Each parameter has a key supplied by the caller, a template parameter id, a type and a
 * value of at most 255 characters. Each one belongs to a required NotificationRule and may link to
 * a change log.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Obrotro.Monitor.Model.Pnaa;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class NotificationRuleParameterMap : System.Data.Entity.ModelConfiguration.EntityTypeConfiguration<NotificationRuleParameter>
    {
        public NotificationRuleParameterMap()
        {
            this.ToTable("NotificationRuleParameter", "MonitorData");

            this.HasKey(nrp => nrp.Id).Property(nrp => nrp.Id).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            this.Property(nrp => nrp.CreatedDate).IsRequired();
            this.Property(nrp => nrp.ModifiedDate).IsRequired();
            this.Property(nrp => nrp.TemplateParameterId).HasMaxLength(255).IsRequired();
            this.Property(nrp => nrp.NotificationRuleParameterType).IsRequired();
            this.Property(nrp => nrp.Value).HasMaxLength(255).IsRequired();

            // A parameter cannot exist without its rule. Deleting a NotificationRule in the
            // database also deletes every parameter that references it.
            this.HasRequired(nrp => nrp.NotificationRule)
                .WithMany(nr => nr.NotificationRuleParameters)
                .HasForeignKey(nrp => nrp.NotificationRuleId)
                .WillCascadeOnDelete();

            // The change log link is optional, and no foreign key or inverse is named for it here.
            this.HasOptional(nr => nr.NotificationRuleParameterChangeLog);
        }
    }
}
