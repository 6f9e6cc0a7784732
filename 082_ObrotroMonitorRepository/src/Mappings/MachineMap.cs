/*
 * Maps machine records to MonitorData.Machine. A row holds identifying text, registration, power,
 * fault and lifecycle state, and user lists. It also carries optional links to a catalog, desktop
 * group, hypervisor and current load index. Deleting a Catalog removes its machines, and through
 * MachineHotfixLogMap's cascade it removes their hotfix log rows too.
 */
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;
using Obrotro.Monitor.Model;
using System.Data.Entity.ModelConfiguration.Configuration;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class MachineMap : EntityTypeConfiguration<Machine>
    {
        public MachineMap()
        {
            this.ToTable("Machine", "MonitorData");
            // No generation option is given for Id, unlike the summary maps, so key generation
            // follows Entity Framework conventions.
            this.HasKey(m => m.Id);

            this.Property(m => m.Sid).HasMaxLength(255).IsRequired();
            this.Property(m => m.HostedMachineId).HasMaxLength(255).IsOptional();
            this.Property(d => d.CreatedDate).IsRequired();
            this.Property(d => d.ModifiedDate).IsRequired();
            this.Property(m => m.Name).HasMaxLength(255).IsOptional();
            this.Property(d => d.DnsName).HasMaxLength(255).IsOptional();
            this.Property(m => m.HostingServerName).HasMaxLength(255).IsOptional();
            this.Property(m => m.HostedMachineName).HasMaxLength(255).IsOptional();
            this.Property(m => m.LifecycleState).IsRequired();
            // IsOptional lets these flags be stored as NULL, which is distinct from false.
            this.Property(m => m.IsAssigned).IsOptional();
            this.Property(m => m.IsInMaintenanceMode).IsOptional();
            this.Property(m => m.IsPendingUpdate).IsOptional();
            // IPAddress is capped at 50 characters, where the other short strings allow 255.
            this.Property(m => m.IPAddress).HasMaxLength(50).IsOptional();
            this.Property(m => m.OSType).HasMaxLength(255).IsOptional();
            this.Property(m => m.AgentVersion).HasMaxLength(255).IsOptional();
            this.Property(m => m.CurrentRegistrationState).IsRequired();
            this.Property(m => m.RegistrationStateChangeDate).IsOptional();
            this.Property(m => m.CurrentPowerState).IsRequired();
            // CurrentLoadIndexId is a nullable link with no inverse collection, and cascade is
            // switched off, so deleting that load index never deletes the Machine.
            this.HasOptional(m => m.CurrentLoadIndex).WithMany().HasForeignKey(m => m.CurrentLoadIndexId).WillCascadeOnDelete(false);

            this.Property(m => m.FailureDate).IsOptional();
            this.Property(m => m.PowerStateChangeDate).IsOptional();
            this.Property(m => m.LastDeregisteredCode).IsOptional();
            this.Property(m => m.LastDeregisteredDate).IsOptional();
            // No length is set for the associated user lists, so they map to unbounded text
            // columns.
            this.Property(m => m.AssociatedUserFullNames).IsOptional();
            this.Property(m => m.AssociatedUserNames).IsOptional();
            this.Property(m => m.AssociatedUserUPNs).IsOptional();
            this.Property(m => m.FunctionalLevel).IsRequired();
            this.Property(m => m.WindowsConnectionSetting).IsRequired();
            this.Property(m => m.IsPreparing).IsRequired();
            this.Property(m => m.FaultState).IsRequired();
            // Hash is optional and capped at 255 characters like the other short strings.
            this.Property(m => m.Hash).HasMaxLength(255).IsOptional();
            this.Property(m => m.MachineRole).IsRequired();

            // Only the Catalog link cascades on delete; the DesktopGroup and Hypervisor links are
            // optional and carry no explicit cascade setting.
            this.HasOptional(m => m.Catalog).WithMany(c => c.Machines).HasForeignKey(m => m.CatalogId).WillCascadeOnDelete();
            this.HasOptional(m => m.DesktopGroup).WithMany(dg => dg.Machines).HasForeignKey(m => m.DesktopGroupId);
            this.HasOptional(m => m.Hypervisor).WithMany(h => h.Machines).HasForeignKey(m => m.HypervisorId);
        }
    }
}
