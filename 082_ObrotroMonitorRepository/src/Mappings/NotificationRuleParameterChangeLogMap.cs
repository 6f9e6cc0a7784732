namespace Obrotro.Monitor.Repository.Mappings
{
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Data.Entity.ModelConfiguration;
    using Obrotro.Monitor.Model.Pnaa;

    /// <summary>
    /// Defines the relational properties of the NotificationRuleParameterChangeLog.
    /// </summary>
    public class NotificationRuleParameterChangeLogMap : EntityTypeConfiguration<NotificationRuleParameterChangeLog>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NotificationRuleParameterChangeLogMap"/> class.
        /// </summary>
        public NotificationRuleParameterChangeLogMap()
        {
            //Defines the table and database that this entity is mapped to
            this.ToTable("NotificationRuleParameterChangeLog", "MonitorData");

            // Defines the primary key.
            this.HasKey(nr => nr.Id).Property(nr => nr.Id).HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);           
            // Each change log entry needs a timestamp and the rule it belongs to.
            this.Property(nr => nr.ChangeTime).IsRequired();
            this.Property(nr => nr.NotificationRuleId).IsRequired();
            // No foreign key is named here, so Entity Framework pairs NotificationRuleId with
            // NotificationRule by naming convention; renaming either breaks that pairing.
            this.HasRequired(nr => nr.NotificationRule);
            // With no inverse navigation configured, Entity Framework chooses the shape of this
            // collection relationship by its own conventions.
            this.HasMany(nr => nr.NotificationRuleParameters);
        }
    }
}
