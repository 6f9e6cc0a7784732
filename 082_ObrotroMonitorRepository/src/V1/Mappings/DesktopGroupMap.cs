/*
 * Configures how Entity Framework 6 maps DesktopGroup to MonitorData.DesktopGroupV1, with required
 * audit dates and DesktopKind, and an optional name and IsRemotePC flag.
 */
using Obrotro.Monitor.Model.V1;
using System.Data.Entity.ModelConfiguration;

namespace Obrotro.Monitor.Repository.V1.Mappings
{
    public class DesktopGroupMap : EntityTypeConfiguration<DesktopGroup>
    {
        public DesktopGroupMap()
        {
            // Table & Column Mappings
            this.ToTable("DesktopGroupV1", "MonitorData");
            // Unlike the identity keys in the neighbouring maps, Id has no explicit generation
            // option here, so EF conventions decide whether the database assigns it.
            this.HasKey(dg => dg.Id);

            // Properties
            this.Property(d => d.CreatedDate)
                .IsRequired();

            // Properties
            this.Property(d => d.ModifiedDate)
                .IsRequired();

            // Properties
            this.Property(dg => dg.Name)
                .HasMaxLength(255)
                .IsOptional();

            this.Property(dg => dg.IsRemotePC)
                .IsOptional();

            this.Property(dg => dg.DesktopKind)
                .IsRequired();
        }
    }
}
