/*
 * Maps DesktopGroup entities to MonitorData.DesktopGroup and links them many-to-many with
 * Application through a separate join table. EF maintains that table itself: when an Application
 * is added to or removed from a group's Applications collection, EF inserts or deletes a join row
 * on save. No entity class represents the join table.
 */
using System.Data.Entity.ModelConfiguration;
using System.Data.Entity.ModelConfiguration.Configuration;
using Obrotro.Monitor.Model;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class DesktopGroupMap : EntityTypeConfiguration<DesktopGroup>
    {
        public DesktopGroupMap()
        {
            // Table & Column Mappings
            this.ToTable("DesktopGroup", "MonitorData");
            this.HasKey(dg => dg.Id);
           
            this.Property(d => d.CreatedDate)
                .IsRequired();

            this.Property(d => d.ModifiedDate)
                .IsRequired();

            this.Property(dg => dg.Name)
                .HasMaxLength(255)
                .IsOptional();

            this.Property(dg => dg.IsRemotePC)
                .IsOptional();

            this.Property(dg => dg.DesktopKind)
                .IsRequired();

            this.Property(dg => dg.DeliveryType)
                .IsRequired();

            this.Property(dg => dg.IsInMaintenanceMode)
                .IsRequired();

            // MapLeftKey names the column that holds the key of the entity configured here
            // (DesktopGroup), and MapRightKey names the column for the Application key; swapping
            // them would read existing rows with the IDs in the wrong roles.
            this.HasMany(a => a.Applications)
                .WithMany(dg => dg.DesktopGroups)
                .Map(delegate(ManyToManyAssociationMappingConfiguration dga)
                         {
                             dga
                                 .ToTable("DesktopGroupApplications", "MonitorData")
                                 .MapLeftKey("DesktopGroupId")
                                 .MapRightKey("ApplicationId");
                         });
        }
    }
}
