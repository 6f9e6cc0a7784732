/*
 * Stores one stage outcome of an application probe in MonitorData.ProbeResult, with each row
 * belonging to a ProbeLog and naming its probe stage; only StageLog may be null.
 */
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class ProbeResultMap : EntityTypeConfiguration<ProbeResult>
    {
        public ProbeResultMap()
        {
            ToTable("ProbeResult", "MonitorData");

            HasKey(p => p.Id);
            Property(p => p.ProbeLogId).IsRequired();
            Property(p => p.StageId).IsRequired();
            Property(p => p.StageResult).IsRequired();
            Property(p => p.StageLog).IsOptional();
            Property(p => p.StageTimeTaken).IsRequired();
            Property(c => c.CreatedDate).IsRequired();

            // Deleting a ProbeLog deletes its results through the cascade, so a result can't
            // outlive its log.
            HasRequired(pe => pe.ProbeLog).WithMany(p => p.ProbeResults).HasForeignKey(pe => pe.ProbeLogId).WillCascadeOnDelete();
            HasRequired(pr => pr.ProbeStage).WithMany(p => p.ProbeResults).HasForeignKey(pr => pr.StageId);

        }
    }
}
