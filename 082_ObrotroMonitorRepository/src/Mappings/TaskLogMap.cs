/*
 * Maps task run records to MonitorData.TaskLog, with a database-generated key, a required created
 * date, run date and result, and an optional error message.
 */
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;
using Obrotro.Monitor.Model;
using System.Data.Entity.ModelConfiguration.Configuration;
using Obrotro.Monitor.Model.Enums;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class TaskLogMap : EntityTypeConfiguration<TaskLog>
    {
        public TaskLogMap()
        {
            this.ToTable("TaskLog", "MonitorData");
            this.HasKey(mfl => mfl.Id).Property(mfl => mfl.Id).HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);

            this.Property(mfl => mfl.CreatedDate).IsRequired();
            this.Property(mfl => mfl.RunDate).IsRequired();
            this.Property(mfl => mfl.Result).IsRequired();
            // ErrorMessage has no length limit, so it maps to an unbounded, nullable text column.
            this.Property(mfl => mfl.ErrorMessage).IsOptional();
        }
    }
}
