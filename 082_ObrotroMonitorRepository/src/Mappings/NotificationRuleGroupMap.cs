/*
 * Tells Entity Framework how to store NotificationRuleGroup entities in the MonitorData schema. It
 * sets a key supplied by the caller, required name, description and state columns, and optional
 * webhook and SNMP columns.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Obrotro.Monitor.Model.Pnaa;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class NotificationRuleGroupMap : System.Data.Entity.ModelConfiguration.EntityTypeConfiguration<NotificationRuleGroup>
    {
        public NotificationRuleGroupMap()
        {
            this.ToTable("NotificationRuleGroup", "MonitorData");

            // The database does not generate Id, so callers must assign it before inserting. Two
            // groups given the same Id will collide on the key.
            this.HasKey(na => na.Id).Property(na => na.Id).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            this.Property(na => na.CreatedDate).IsRequired();
            this.Property(na => na.ModifiedDate).IsRequired();
            this.Property(na => na.Name).HasMaxLength(255).IsRequired();
            this.Property(na => na.Description).IsRequired();
            this.Property(na => na.Webhook).IsOptional();
            this.Property(na => na.IsSnmpEnabled).IsOptional();

            this.Property(na => na.NotificationGroupState).IsRequired();
        }
    }
}
