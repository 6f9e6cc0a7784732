/*
 * Maps desktop probe log entries to MonitorData.ProbeLogDesktop and ties each entry to an endpoint
 * and a desktop, and optionally to a rule and a session. ProbeResultDesktopMap hangs per-stage
 * results off these rows, so deleting an endpoint or a desktop cascades through its logs to their
 * results.
 */
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class ProbeLogDesktopMap: EntityTypeConfiguration<ProbeLogDesktop>
    {
        public ProbeLogDesktopMap()
        {
            ToTable("ProbeLogDesktop", "MonitorData");

            HasKey(p => p.Id);
            Property(p => p.UserName).HasMaxLength(255).IsRequired();
            Property(p => p.ProbeStartTime).IsRequired();
            Property(p => p.EndPointId).IsRequired();
            // RuleId and SessionKey may be null, matching the optional rule and session relations
            // set up below.
            Property(p => p.RuleId).IsOptional();
            Property(p => p.DesktopId).IsRequired();
            Property(p => p.ProbeLogResult).IsRequired();
            Property(p => p.PendingSessionMapping).IsRequired();
            Property(p => p.SessionKey).IsOptional();
            Property(c => c.CreatedDate).IsRequired();

            HasRequired(pe => pe.ProbeEndPoint).WithMany(p => p.ProbeLogsDesktop).HasForeignKey(pe => pe.EndPointId).WillCascadeOnDelete();
            HasRequired(pe => pe.Desktop).WithMany(p => p.ProbeLogsDesktop).HasForeignKey(pe => pe.DesktopId).WillCascadeOnDelete();
            // No cascade is requested for the rule or the session, so deleting either one doesn't
            // remove these logs through this mapping.
            HasOptional(pr => pr.ProbeRule).WithMany(p => p.ProbeLogsDesktop).HasForeignKey(pr => pr.RuleId);
            HasOptional(se => se.Session).WithMany(p => p.ProbeLogsDesktop).HasForeignKey(se => se.SessionKey);
        }
    }
}
