/*
 * Stores probe endpoints in MonitorData.ProbeEndPoint: the database assigns Id, client name and
 * version are mandatory, client address may be null, and text lengths are capped.
 */
using System.Data.Entity.ModelConfiguration;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class ProbeEndPointMap : EntityTypeConfiguration<Model.ProbeEndPoint>
    {
        public ProbeEndPointMap()
        {
            ToTable("ProbeEndPoint", "MonitorData");

            HasKey(p => p.Id);
            Property(p => p.Id).HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);

            // Each length cap becomes the column size, and EF6 validation on save rejects a longer
            // string, for example a 256-character client address.
            Property(p => p.ClientAddress).HasMaxLength(255).IsOptional();
            Property(p => p.ClientName).HasMaxLength(255).IsRequired();
            Property(p => p.Version).HasMaxLength(50).IsRequired();
            Property(p => p.LastActivity).IsRequired();
            Property(c => c.CreatedDate).IsRequired();
            Property(c => c.ModifiedDate).IsRequired();
        }
    }
}
