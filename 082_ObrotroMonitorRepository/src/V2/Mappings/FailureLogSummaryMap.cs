/*
 * Keeps FailureLogSummary in MonitorData.FailureLogSummary. Each row counts failures of one
 * FailureCategory and FailureCode for one DesktopGroup over a summary period of some Granularity.
 */
namespace Obrotro.Monitor.Repository.V2.Mappings
{
    using Obrotro.Monitor.Model.V2;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Data.Entity.ModelConfiguration;
    public class FailureLogSummaryMap:EntityTypeConfiguration<FailureLogSummary>
    {
        public FailureLogSummaryMap()
        {
            //Mapping the table// 
            ToTable("FailureLogSummary", "MonitorData");
            //Mapping the key

            HasKey(dgr => dgr.Id).Property(dgr => dgr.Id).HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);

            Property(dgr => dgr.CreatedDate).IsRequired();

            // The DesktopGroup link is required and one-way, so DesktopGroup has no collection of
            // failure summaries.
            HasRequired(dgr => dgr.DesktopGroup).WithMany().HasForeignKey(dgr => dgr.DesktopGroupId);

            // smalldatetime keeps whole minutes, so a SummaryDate with seconds is rounded to the
            // nearest minute.
            Property(dgr => dgr.SummaryDate).HasColumnType("smalldatetime").IsRequired();

            Property(dgr => dgr.FailureCount).IsRequired();

            Property(dgr => dgr.FailureCategory).IsRequired();

            Property(dgr => dgr.FailureCode).IsRequired();

            Property(dgr => dgr.Granularity).IsRequired();


        }
    }
}
