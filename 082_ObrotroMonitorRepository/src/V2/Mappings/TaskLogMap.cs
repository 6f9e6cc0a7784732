/*
 * Maps TaskLog entities to the TaskLog table in the MonitorData schema with a database-generated
 * identity key; created date, run date and result are required, while the error message may be
 * null.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model.V2;

namespace Obrotro.Monitor.Repository.V2.Mappings
{
	public class TaskLogMap : EntityTypeConfiguration<TaskLog>
	{
		public TaskLogMap()
		{
			ToTable("TaskLog", "MonitorData");
			HasKey(mfl => mfl.Id);

			Property(mfl => mfl.Id).HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);

			Property(mfl => mfl.CreatedDate).IsRequired();
			Property(mfl => mfl.RunDate).IsRequired();
			Property(mfl => mfl.Result).IsRequired();
			Property(mfl => mfl.ErrorMessage).IsOptional();
		}
	}
}
