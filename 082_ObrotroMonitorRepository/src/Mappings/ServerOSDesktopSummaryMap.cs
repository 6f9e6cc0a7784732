/*
 * Maps per-machine desktop usage summaries to MonitorData.ServerOSDesktopSummary. The counters are
 * the same required set as in ApplicationInstanceSummaryMap, but each row belongs to a
 * DesktopGroup and a Machine rather than an Application.
 */
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;
using Obrotro.Monitor.Model;
using System.Data.Entity.ModelConfiguration.Configuration;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class ServerOSDesktopSummaryMap : EntityTypeConfiguration<ServerOSDesktopSummary>
    {
        public ServerOSDesktopSummaryMap()
        {
            this.ToTable("ServerOSDesktopSummary", "MonitorData");
            // Identity means the database assigns Id on insert.
            this.HasKey(sosds => sosds.Id)
                .Property(sosds => sosds.Id)
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            this.Property(sosds => sosds.CreatedDate).IsRequired();
            // Both links are required and have no inverse collections, so a row saves only with an
            // existing DesktopGroupId and MachineId.
            this.HasRequired(sosds => sosds.DesktopGroup)
                .WithMany()
                .HasForeignKey(dg => dg.DesktopGroupId);
            this.HasRequired(sosds => sosds.Machine)
                .WithMany()
                .HasForeignKey(ma => ma.MachineId);

            // smalldatetime keeps whole minutes, so 08:15:45 is stored as 08:16.
            this.Property(sosds => sosds.SummaryDate).HasColumnType("smalldatetime").IsRequired();
            this.Property(sosds => sosds.PeakConcurrentInstanceCount).IsRequired();
            this.Property(sosds => sosds.TotalLaunchesCount).IsRequired();
            this.Property(sosds => sosds.TotalUsageDuration).IsRequired();
            this.Property(sosds => sosds.StartingInstanceCount).IsRequired();
            this.Property(sosds => sosds.Granularity).IsRequired();
        }
    }
}
