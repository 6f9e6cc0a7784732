/*
 * Maps the many-to-many link between probe rules and probe endpoints as an explicit join entity in
 * MonitorData.ProbeRuleEndPoint.
 */
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class ProbeRuleEndPointMap : EntityTypeConfiguration<ProbeRuleEndPoint>
    {
        public ProbeRuleEndPointMap()
        {
            // Table name
            this.ToTable("ProbeRuleEndPoint", "MonitorData");

            // The pair forms the key, so a rule links to a given endpoint at most once.
            this.HasKey(k => new { k.RuleId, k.EndPointId });

            this.Property(p => p.RuleId).IsRequired();
            this.Property(p => p.EndPointId).IsRequired();

            // Cascade delete: removing a rule or an endpoint also removes its link rows.
            this.HasRequired(pr => pr.ProbeRule).WithMany(p => p.ProbeRuleEndpoints).HasForeignKey(pe=>pe.RuleId).WillCascadeOnDelete();
            this.HasRequired(pr => pr.ProbeEndPoint).WithMany(p => p.ProbeRuleEndpoints).HasForeignKey(pr => pr.EndPointId).WillCascadeOnDelete();
        }
    }
}
