/*
 * Stores ConnectionFailureLog rows in MonitorData.ConnectionFailureLog with an identity key, and
 * each row has a required link to one Session through SessionKey.
 */
namespace Obrotro.Monitor.Repository.V2.Mappings
{
    using Obrotro.Monitor.Model.V2;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Data.Entity.ModelConfiguration;

    public class ConnectionFailureLogMap:EntityTypeConfiguration<ConnectionFailureLog>
    {
        public ConnectionFailureLogMap()
        {
            //Mapping the table
            ToTable("ConnectionFailureLog", "MonitorData");
            //Mapping the key
            HasKey(cfl => cfl.Id).Property(cfl => cfl.Id).HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);

            Property(cfl => cfl.CreatedDate).IsRequired();

            Property(cfl => cfl.ModifiedDate).IsRequired();

            // WithMany() with no argument gives Session no collection of failure logs, so a
            // session's failures are found by querying this set by SessionKey.
            HasRequired(cfl => cfl.Session).WithMany().HasForeignKey(se => se.SessionKey);

            Property(cfl => cfl.ConnectionFailureEnumValue).IsRequired();

            Property(cfl => cfl.FailureDate).IsRequired();

        }
    }
}
