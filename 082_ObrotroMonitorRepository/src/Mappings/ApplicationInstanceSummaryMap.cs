/*
 * Tells Entity Framework how application usage summaries are stored in the
 * MonitorData.ApplicationInstanceSummary table. Each row has a database-generated key and required
 * links to one Application and one DesktopGroup.
 */
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;
using Obrotro.Monitor.Model;
using System.Data.Entity.ModelConfiguration.Configuration;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class ApplicationInstanceSummaryMap : EntityTypeConfiguration<ApplicationInstanceSummary>
    {
        public ApplicationInstanceSummaryMap()
        {
            this.ToTable("ApplicationInstanceSummary", "MonitorData");
            // Identity means the database assigns Id on insert, so new entities are saved without
            // an Id and read back the generated one.
            this.HasKey(aus => aus.Id)
                .Property(aus => aus.Id)
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            this.Property(dgr => dgr.CreatedDate).IsRequired();
            // WithMany() with no argument gives Application no collection of summaries;
            // ApplicationId must hold an existing Application.
            this.HasRequired(dgr => dgr.Application)
                .WithMany()
                .HasForeignKey(sa => sa.ApplicationId);
            this.HasRequired(dgr => dgr.DesktopGroup)
                .WithMany()
                .HasForeignKey(sa => sa.DesktopGroupId);

            // smalldatetime keeps only whole minutes, so 10:30:29 is stored as 10:30 and 10:30:30
            // as 10:31.
            this.Property(dgr => dgr.SummaryDate).HasColumnType("smalldatetime").IsRequired();
            this.Property(dgr => dgr.PeakConcurrentInstanceCount).IsRequired();
            this.Property(dgr => dgr.TotalLaunchesCount).IsRequired();
            this.Property(dgr => dgr.TotalUsageDuration).IsRequired();
            this.Property(dgr => dgr.StartingInstanceCount).IsRequired();
            this.Property(dgr => dgr.Granularity).IsRequired();
        }
    }
}
