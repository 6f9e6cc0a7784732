/*
 * Maps DesktopGroup to the MonitorData.DesktopGroupV2 table and sets up the many-to-many link
 * between desktop groups and applications.
 */
namespace Obrotro.Monitor.Repository.V2.Mappings
{
    using Obrotro.Monitor.Model.V2;
    using System.Data.Entity.ModelConfiguration;

    public class DesktopGroupMap : EntityTypeConfiguration<DesktopGroup>
    {
        public DesktopGroupMap()
        {
            ToTable("DesktopGroupV2", "MonitorData");
            HasKey(dg => dg.Id);
            Property(d => d.CreatedDate).IsRequired();
            Property(d => d.ModifiedDate).IsRequired();
            Property(dg => dg.Name).HasMaxLength(255).IsOptional();
            Property(dg => dg.IsRemotePC).IsOptional();
            Property(dg => dg.DesktopKind).IsRequired();
            Property(dg => dg.DeliveryType).IsRequired();

            //Mapping the relationship between DesktopGroup and Application tables
            HasMany(a => a.Applications)
                .WithMany(dg =>dg.DesktopGroups)
                .Map(dga =>
                {
                    dga.ToTable("DesktopGroupApplications", "MonitorData");
                    dga.MapLeftKey("DesktopGroupId");
                    dga.MapRightKey("ApplicationId");
                });
        }
    }
}
