/*
 * Stores ApplicationInstanceSummary rows in MonitorData.ApplicationInstanceSummary. Each row ties
 * one Application and one DesktopGroup to counts for a summary period of some Granularity. Both
 * links are required and one-way: WithMany() with no argument gives Application and DesktopGroup
 * no collection of summaries.
 */
namespace Obrotro.Monitor.Repository.V2.Mappings
{
    using Obrotro.Monitor.Model.V2;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Data.Entity.ModelConfiguration;
    public class ApplicationInstanceSummaryMap:EntityTypeConfiguration<ApplicationInstanceSummary>
    {
        public ApplicationInstanceSummaryMap()
        {
            //Mapping the table// 
            ToTable("ApplicationInstanceSummary", "MonitorData");
            //Mapping the key

            HasKey(aus => aus.Id).Property(aus => aus.Id).HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);

            Property(dgr => dgr.CreatedDate).IsRequired();

            HasRequired(dgr => dgr.Application).WithMany().HasForeignKey(sa => sa.ApplicationId);

            HasRequired(dgr => dgr.DesktopGroup).WithMany().HasForeignKey(sa => sa.DesktopGroupId);

            // smalldatetime keeps whole minutes within 1900-01-01 to 2079-06-06, so a SummaryDate
            // of 10:29:31 is stored as 10:30.
            Property(dgr => dgr.SummaryDate).HasColumnType("smalldatetime").IsRequired();

            Property(dgr => dgr.PeakConcurrentInstanceCount).IsRequired();

            Property(dgr => dgr.TotalLaunchesCount).IsRequired();

            Property(dgr => dgr.TotalUsageDuration).IsRequired();

            Property(dgr => dgr.StartingInstanceCount).IsRequired();

            Property(dgr => dgr.Granularity).IsRequired();


        }
    }
}
