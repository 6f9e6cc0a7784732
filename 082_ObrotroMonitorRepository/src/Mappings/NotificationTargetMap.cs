/*
 * Maps notification targets to the NotificationTarget table in the MonitorData schema. The
 * database assigns the key, the timestamps and rule target type are required, and the link to a
 * notification is optional.
 */
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model.Pnaa;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class NotificationTargetMap: EntityTypeConfiguration<NotificationTarget>
    {
        public NotificationTargetMap()
        {
            ToTable("NotificationTarget", "MonitorData");

            HasKey(nrt => nrt.Id);
            Property(nrt => nrt.Id).HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);
            Property(nrt => nrt.CreatedDate).IsRequired();
            Property(nrt => nrt.ModifiedDate).IsRequired();

            Property(nrt => nrt.NotificationRuleTargetType).IsRequired();

            // A target may exist without a notification; because no foreign key is named here, EF
            // picks the column by its own conventions.
            HasOptional(nrt => nrt.Notification);
        }
    }
}
