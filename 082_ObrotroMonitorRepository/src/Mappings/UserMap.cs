/*
 * Maps the User entity onto the MonitorData.User table, with Id as the key and the database never
 * generating it. Sid, Upn, UserName and Domain are required, and FullName is optional; each is
 * limited to 255 characters. It also sets up the optional one-to-many link from a user to its
 * sessions.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class UserMap : EntityTypeConfiguration<User>
    {
        public UserMap()
        {
            // Primary Key
            this.ToTable("User", "MonitorData");
            // Do not allow the database to assign new Ids, as we will be dealing with second webfarm as well as MultipleVirtualSite model
            this.HasKey(u => u.Id)
                .Property(u => u.Id)
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);

            #region Session
            // Session
            HasMany(u => u.Sessions)
                .WithOptional(s => s.User);
            #endregion Session

            // Both audit dates are NOT NULL, so they must be set before saving.
            this.Property(c => c.CreatedDate)
                .IsRequired();
            this.Property(c => c.ModifiedDate)
                .IsRequired();

            // With the 255-character limit, a longer value is rejected when the user is saved.
            this.Property(u => u.Sid)
                .IsRequired()
                .HasMaxLength(255);

            this.Property(u => u.Upn)
                .IsRequired()
                .HasMaxLength(255);

            this.Property(u => u.UserName)
                .IsRequired()
                .HasMaxLength(255);

            // FullName is the only text column that may be null.
            this.Property(u => u.FullName)
                .IsOptional()
                .HasMaxLength(255);

            this.Property(u => u.Domain)
                .IsRequired()
                .HasMaxLength(255);
        }
    }
}
