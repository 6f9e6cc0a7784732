/*
 * Maps the join between probe rules and desktops to MonitorData.ProbeRuleDesktop, keyed by rule
 * and desktop together so that each pair appears once.
 */
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class ProbeRuleDesktopMap : EntityTypeConfiguration<ProbeRuleDesktop>
    {
        public ProbeRuleDesktopMap()
        {
            ToTable("ProbeRuleDesktop", "MonitorData");

            HasKey(p => new { p.RuleId, p.DesktopId });
            Property(p => p.RuleId).IsRequired();
            Property(p => p.DesktopId).IsRequired();
            // Link rows are deleted along with either the rule or the desktop they connect.
            HasRequired(pe => pe.ProbeRule).WithMany(p => p.ProbeRuleDesktops).HasForeignKey(pe => pe.RuleId).WillCascadeOnDelete();
            HasRequired(pr => pr.Desktop).WithMany(p => p.ProbeDesktops).HasForeignKey(pr => pr.DesktopId).WillCascadeOnDelete();
        }
    }
}
