/*
 * Configures how Entity Framework 6 maps ConnectionFailureLog to the
 * MonitorData.ConnectionFailureLog table, with a database-generated key, non-null dates and
 * failure value, and a required link to Session through SessionKey. The link runs one way only:
 * WithMany() has no argument, so Session exposes no collection of these failure rows.
 */
using Obrotro.Monitor.Model.V1;
using System.Data.Entity.ModelConfiguration;

namespace Obrotro.Monitor.Repository.V1.Mappings
{
    public class ConnectionFailureLogMap : EntityTypeConfiguration<ConnectionFailureLog>
    {
        public ConnectionFailureLogMap()
        {
            // Table & Column Mappings
            this.ToTable("ConnectionFailureLog", "MonitorData");
            this.HasKey(cfl => cfl.Id);
            // Identity means the database assigns Id on insert, so a value set on a new entity
            // before saving is not written.
            this.Property(cfl => cfl.Id).HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);

            // Properties
            this.Property(cfl => cfl.CreatedDate)
                .IsRequired();

            // Properties
            this.Property(cfl => cfl.ModifiedDate)
                .IsRequired();

            // Relationships
            this.HasRequired(cfl => cfl.Session)
                .WithMany()
                .HasForeignKey(se => se.SessionKey);

            // Properties
            this.Property(cfl => cfl.ConnectionFailureEnumValue)
                .IsRequired();

            // Properties
            this.Property(cfl => cfl.FailureDate)
                .IsRequired();
        }
    }
}
