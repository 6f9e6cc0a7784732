/*
 * Tells Entity Framework how Machine entities are stored: the MachineV1 table in the MonitorData
 * schema, which columns must have values, how wide text columns may be, and how a machine links to
 * its catalog, desktop group, hypervisor and current load index. All rules are set in the
 * constructor, so they take effect once an instance is added to the model configuration.
 */
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model.V1;

namespace Obrotro.Monitor.Repository.V1.Mappings
{
    /// <summary>
    /// Entity Framework mapping class for Model Machine
    /// </summary>
    public class MachineMap : EntityTypeConfiguration<Machine>
    {
        public MachineMap()
        {
            this.ToTable("MachineV1","MonitorData");
            this.HasKey(m => m.Id);

            // Sid is the only text column here that must have a value; the other 255-wide text
            // columns may be null.
            this.Property(m => m.Sid).HasMaxLength(255).IsRequired();
            this.Property(m => m.HostedMachineId).HasMaxLength(255).IsOptional();
            this.Property(d => d.CreatedDate).IsRequired();
            this.Property(d => d.ModifiedDate).IsRequired();
            this.Property(m => m.Name).HasMaxLength(255).IsOptional();

            this.Property(d => d.DnsName).HasMaxLength(255).IsOptional();
            this.Property(m => m.HostingServerName).HasMaxLength(255).IsOptional();
            this.Property(m => m.HostedMachineName).HasMaxLength(255).IsOptional();
            this.Property(m => m.LifecycleState).IsRequired();
            this.Property(m => m.IsAssigned).IsOptional();
            this.Property(m => m.IsInMaintenanceMode).IsOptional();
            this.Property(m => m.IsPendingUpdate).IsOptional();

            this.Property(m => m.IPAddress).HasMaxLength(50).IsOptional();
            this.Property(m => m.OSType).HasMaxLength(255).IsOptional();
            this.Property(m => m.AgentVersion).HasMaxLength(255).IsOptional();

            this.Property(m => m.CurrentRegistrationState).IsRequired();
            this.Property(m => m.RegistrationStateChangeDate).IsOptional();
            this.Property(m => m.CurrentPowerState).IsRequired();
            // Many machines may point at the same load index row, and LoadIndex has no collection
            // back to machines; with cascade off, deleting a load index never deletes a machine
            // that points at it.
            this.HasOptional(m => m.CurrentLoadIndex).WithMany().HasForeignKey(m => m.CurrentLoadIndexId).WillCascadeOnDelete(false);
            this.Property(m => m.FailureDate).IsOptional();
            this.Property(m => m.PowerStateChangeDate).IsOptional(); 
            this.Property(m => m.LastDeregisteredCode).IsOptional();
            this.Property(m => m.LastDeregisteredDate).IsOptional();

            this.Property(m => m.AssociatedUserFullNames).IsOptional();
            this.Property(m => m.AssociatedUserNames).IsOptional();
            this.Property(m => m.AssociatedUserUPNs).IsOptional();
            this.Property(m => m.FunctionalLevel).IsRequired();

            this.Property(m => m.WindowsConnectionSetting).IsRequired();
            this.Property(m => m.IsPreparing).IsRequired();
            this.Property(m => m.FaultState).IsRequired();

            // Unlike the desktop group and hypervisor links below, this one cascades: deleting a
            // catalog deletes its machines.
            this.HasOptional(m => m.Catalog).WithMany(c => c.Machines).HasForeignKey(m => m.CatalogId).WillCascadeOnDelete();
            // DesktopGroupId is what the delegated-admin filters reach through
            // Machine.DesktopGroup, so a machine with no desktop group never matches a restricted
            // scope.
            this.HasOptional(m => m.DesktopGroup).WithMany(dg => dg.Machines).HasForeignKey(m => m.DesktopGroupId);
            this.HasOptional(m => m.Hypervisor).WithMany(h => h.Machines).HasForeignKey(m => m.HypervisorId);
        }
    }
}
