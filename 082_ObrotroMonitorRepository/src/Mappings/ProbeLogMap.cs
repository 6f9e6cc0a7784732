/*
 * Maps application probe log entries to MonitorData.ProbeLog, each tied to an endpoint and an
 * application and optionally to a rule and a session. It mirrors ProbeLogDesktopMap with
 * ApplicationId in place of DesktopId, and ProbeResultMap attaches stage results to these rows.
 */
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class ProbeLogMap : EntityTypeConfiguration<ProbeLog>
    {
        public ProbeLogMap()
        {
            ToTable("ProbeLog", "MonitorData");

            HasKey(p => p.Id);
            Property(p => p.UserName).HasMaxLength(255).IsRequired();
            Property(p => p.ProbeStartTime).IsRequired();
            Property(p => p.EndPointId).IsRequired();
            Property(p => p.RuleId).IsOptional();
            Property(p => p.ApplicationId).IsRequired();
            Property(p => p.ProbeLogResult).IsRequired();
            Property(p => p.PendingSessionMapping).IsRequired();
            Property(p => p.SessionKey).IsOptional(); 

            Property(c => c.CreatedDate).IsRequired();

            // Deleting an endpoint or an application removes its logs, and through ProbeResultMap
            // their stage results as well.
            HasRequired(pe => pe.ProbeEndPoint).WithMany(p => p.ProbeLogs).HasForeignKey(pe => pe.EndPointId).WillCascadeOnDelete();
            HasRequired(pe => pe.Application).WithMany(p=>p.ProbeLogs).HasForeignKey(pe=> pe.ApplicationId).WillCascadeOnDelete(); 
            // The rule and session links carry no cascade, so deleting a rule or a session doesn't
            // remove these logs through this mapping.
            HasOptional(pr => pr.ProbeRule).WithMany(p => p.ProbeLogs).HasForeignKey(pr => pr.RuleId);

            HasOptional( se => se.Session ).WithMany( p => p.ProbeLogs ).HasForeignKey( se => se.SessionKey );
        }
    }
}
