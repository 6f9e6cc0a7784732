/*
 * Maps the many-to-many join between probe rules and applications to
 * MonitorData.ProbeRuleApplication, with one row per linked pair.
 */
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class ProbeRuleApplicationMap : EntityTypeConfiguration<ProbeRuleApplication>
    {
        public ProbeRuleApplicationMap()
        {
            ToTable("ProbeRuleApplication", "MonitorData");

            // The composite key allows each rule-application pair only once, so saving a duplicate
            // pair fails. Deleting either the rule or the application removes its link rows.
            HasKey(p => new { p.RuleId, p.ApplicationId });
            
            Property(p => p.RuleId).IsRequired();
            Property(p => p.ApplicationId).IsRequired();
            
            HasRequired(pe => pe.ProbeRule).WithMany(p => p.ProbeRuleApplications).HasForeignKey(pe => pe.RuleId).WillCascadeOnDelete();
            HasRequired(pr => pr.Application).WithMany(p => p.ProbeRuleApplications).HasForeignKey(pr => pr.ApplicationId).WillCascadeOnDelete();
        }
    }
}
