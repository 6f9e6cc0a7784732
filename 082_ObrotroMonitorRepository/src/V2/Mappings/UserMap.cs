/*
 * Maps User entities to the User table in the MonitorData schema with an identity key and required
 * audit dates; string columns are capped at 255 characters, and only FullName may be null.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model.V2;

namespace Obrotro.Monitor.Repository.V2.Mappings
{
	public class UserMap : EntityTypeConfiguration<User>
	{
		public UserMap()
		{
			ToTable("User", "MonitorData");
			HasKey(u => u.Id);

			Property(u => u.Id).HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);

			Property(c => c.CreatedDate).IsRequired();
			Property(c => c.ModifiedDate).IsRequired();

			#region columns
			Property(u => u.Sid).IsRequired().HasMaxLength(255);
			Property(u => u.Upn).IsRequired().HasMaxLength(255);
			Property(u => u.UserName).IsRequired().HasMaxLength(255);
			Property(u => u.FullName).IsOptional().HasMaxLength(255);
			Property(u => u.Domain).IsRequired().HasMaxLength(255);
			#endregion // columns

			#region properties
			// A user can own many sessions, while a session's User is optional, so sessions with
			// no linked user can still be stored.
			HasMany(u => u.Sessions).WithOptional(s => s.User);
			#endregion // properties
		}
	}
}
