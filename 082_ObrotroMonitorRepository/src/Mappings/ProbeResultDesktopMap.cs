/*
 * Stores one stage outcome of a desktop probe in MonitorData.ProbeResultDesktop, linking each row
 * to its ProbeLogDesktop parent and to the probe stage it reports on.
 */
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class ProbeResultDesktopMap : EntityTypeConfiguration<ProbeResultDesktop>
    {
        public ProbeResultDesktopMap()
        {
            ToTable("ProbeResultDesktop", "MonitorData");

            HasKey(p => p.Id);
            Property(p => p.ProbeLogId).IsRequired();
            Property(p => p.StageId).IsRequired();
            Property(p => p.StageResult).IsRequired();
            Property(p => p.StageLog).IsOptional();
            Property(p => p.StageTimeTaken).IsRequired();
            Property(c => c.CreatedDate).IsRequired();

            // Rows are removed together with their parent log; StageLog is the only column here
            // allowed to be null.
            HasRequired(pe => pe.ProbeLogDesktop).WithMany(p => p.ProbeResultDesktops).HasForeignKey(pe => pe.ProbeLogId).WillCascadeOnDelete();
            HasRequired(pr => pr.ProbeStage).WithMany(p => p.ProbeResultsDesktop).HasForeignKey(pr => pr.StageId);
        }
    }
}
