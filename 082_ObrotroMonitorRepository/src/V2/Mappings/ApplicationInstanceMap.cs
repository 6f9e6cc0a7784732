/*
 * Configures how ApplicationInstance entities are stored in the MonitorData.ApplicationInstance
 * table, with an identity key, two required foreign keys and two optional dates. Each instance
 * belongs to one Session and one Application. Both relationships cascade, so deleting either
 * parent also deletes its instances.
 */
namespace Obrotro.Monitor.Repository.V2.Mappings
{
    using Obrotro.Monitor.Model.V2;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Data.Entity.ModelConfiguration;

    public class ApplicationInstanceMap : EntityTypeConfiguration<ApplicationInstance>
    {
        public ApplicationInstanceMap()
        {
            //Mapping the table
            ToTable("ApplicationInstance", "MonitorData");
            //Mapping the key
            HasKey(hk => hk.Id)
                .Property(hk => hk.Id)
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);

            //Mapping the relationship between applications instances and applications 
            Property(m => m.ApplicationId)
                .IsRequired();

            //Mapping the relationship between applications instances and sessions 
            Property(h => h.SessionKey)
                .IsRequired();

            // StartDate and EndDate map to nullable columns, so a stored instance may lack either
            // moment, and readers must handle null.
            Property(d => d.StartDate)
                .IsOptional();

            Property(d => d.EndDate)
                .IsOptional();

            HasRequired(se => se.Session)
                .WithMany(s => s.ApplicationInstances)
                .HasForeignKey(se => se.SessionKey)
                .WillCascadeOnDelete();

            HasRequired(se => se.Application)
                .WithMany(s => s.ApplicationInstances)
                .HasForeignKey(se => se.ApplicationId)
                .WillCascadeOnDelete();

        }
    }
}
