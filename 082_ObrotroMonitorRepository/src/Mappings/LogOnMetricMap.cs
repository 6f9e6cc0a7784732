namespace Obrotro.Monitor.Repository.Mappings
{
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Data.Entity.ModelConfiguration;
    using Obrotro.Monitor.Model;

    /// <summary>
    /// Defines an association between the entity and the database.
    /// </summary>
    public class LogOnMetricMap : EntityTypeConfiguration<LogOnMetric>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LogOnMetricMap"/> class.
        /// </summary>
        public LogOnMetricMap()
        {
            // Mapping to the table and database for this entity.            
            this.ToTable("LogonMetrics", "MonitorData");

            // Defines the Id property as the primary key, which in this case is the Generated Id.
            this.HasKey(l => l.Id).Property(l => l.Id).HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            
            // Every logon metric row must belong to a session; the relationship below uses this
            // key.
            this.Property(l => l.SessionKey).IsRequired();

            // Properties for each field.
            this.Property(l => l.UserInitStartDate).IsOptional();
            // Both init dates are optional, so a row may exist before either timestamp is known,
            // and readers must handle nulls.
            this.Property(l => l.UserInitEndDate).IsOptional();

            // Relationship with Session
            this.HasRequired(s => s.Session).WithMany(l => l.LogOnMetrics).HasForeignKey(s => s.SessionKey);
        }
    }
}
