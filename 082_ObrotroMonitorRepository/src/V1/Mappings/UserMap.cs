/*
 * Maps User entities to the User table in MonitorData, with an identity key, required Sid, Upn,
 * UserName and Domain of at most 255 characters, and an optional FullName.
 */
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;

using Obrotro.Monitor.Model.V1;

namespace Obrotro.Monitor.Repository.V1.Mappings
{
    /// <summary>
    /// Entity Framework mapping class for Model User
    /// </summary>
    public class UserMap : EntityTypeConfiguration<User>
    {
        public UserMap()
        {
            this.ToTable("User","MonitorData");
            this.HasKey(u => u.Id);
            this.Property(u => u.Id).HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);

            this.Property(c => c.CreatedDate).IsRequired();
            this.Property(c => c.ModifiedDate).IsRequired();
            
            this.Property(u => u.Sid).IsRequired().HasMaxLength(255);
            this.Property(u => u.Upn).IsRequired().HasMaxLength(255);
            this.Property(u => u.UserName).IsRequired().HasMaxLength(255);
            this.Property(u => u.FullName).IsOptional().HasMaxLength(255);
            this.Property(u => u.Domain).IsRequired().HasMaxLength(255);
            // WithOptional means sessions can exist without a user; SessionMap declares the same
            // link with UserId as its key.
            this.HasMany(u => u.Sessions).WithOptional(p => p.User);  
        }
    }
}
