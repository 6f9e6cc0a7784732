/*
 * Maps probe rules to MonitorData.ProbeRule, capping name and description lengths and requiring
 * lifecycle state, execution time and probe type. The rule's links to applications, desktops and
 * logs are configured in the maps of those entities.
 */
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class ProbeRuleMap : EntityTypeConfiguration<ProbeRule>
    {
        public ProbeRuleMap()
        {
            ToTable("ProbeRule", "MonitorData");

            HasKey(p => p.Id);
            Property(p => p.Name).HasMaxLength(50).IsRequired();
            Property(p => p.Description).HasMaxLength(255).IsOptional();
            Property(c => c.LifecycleState).IsRequired();
            Property(p => p.ExecutionTime).IsRequired();
            Property(p => p.ProbeType).IsRequired();
            Property(p => p.EmailAddress).IsOptional();
            Property(c => c.CreatedDate).IsRequired();
            Property(c => c.ModifiedDate).IsRequired(); 
        }
    }
}
