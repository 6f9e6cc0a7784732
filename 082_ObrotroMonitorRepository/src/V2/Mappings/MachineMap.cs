/*
 * Maps Machine, the entity the other mappings point to. It sets column lengths and nullability for
 * the identity, registration, power, fault and user details, and it wires optional links to
 * Catalog, DesktopGroup, Hypervisor and a current LoadIndex row.
 */
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model.V2;

namespace Obrotro.Monitor.Repository.V2.Mappings
{
    public class MachineMap : EntityTypeConfiguration<Machine>
    {
        public MachineMap()
        {
            ToTable("Machine", "MonitorData");
            // Unlike the log and summary mappings, no generated option is set on this key, so Id
            // generation follows Entity Framework's conventions for the key's type.
            HasKey(m => m.Id);
            Property(m => m.Sid).HasMaxLength(255).IsRequired();
            Property(m => m.HostedMachineId).HasMaxLength(255).IsOptional();
            Property(d => d.CreatedDate).IsRequired();
            Property(d => d.ModifiedDate).IsRequired();
            Property(m => m.Name).HasMaxLength(255).IsOptional();
            Property(d => d.DnsName).HasMaxLength(255).IsOptional();
            Property(m => m.HostingServerName).HasMaxLength(255).IsOptional();
            Property(m => m.HostedMachineName).HasMaxLength(255).IsOptional();
            Property(m => m.LifecycleState).IsRequired();
            Property(m => m.IsAssigned).IsOptional();
            Property(m => m.IsInMaintenanceMode).IsOptional();
            Property(m => m.IsPendingUpdate).IsOptional();
            Property(m => m.IPAddress).HasMaxLength(50).IsOptional();
            Property(m => m.OSType).HasMaxLength(255).IsOptional();
            Property(m => m.AgentVersion).HasMaxLength(255).IsOptional();
            Property(m => m.CurrentRegistrationState).IsRequired();
            Property(m => m.RegistrationStateChangeDate).IsOptional();
            Property(m => m.CurrentPowerState).IsRequired();
            // This key points back into LoadIndex, whose required MachineId already cascades from
            // Machine. With cascade off here, the two keys do not form a delete cycle, and a
            // LoadIndex row that serves as a machine's current one cannot be deleted while the
            // machine still references it.
            HasOptional(m => m.CurrentLoadIndex)
                .WithMany()
                .HasForeignKey(m => m.CurrentLoadIndexId)
                .WillCascadeOnDelete(false);
            Property(m => m.FailureDate).IsOptional();
            Property(m => m.PowerStateChangeDate).IsOptional();
            Property(m => m.LastDeregisteredCode).IsOptional();
            Property(m => m.LastDeregisteredDate).IsOptional();
            Property(m => m.AssociatedUserFullNames).IsOptional();
            Property(m => m.AssociatedUserNames).IsOptional();
            Property(m => m.AssociatedUserUPNs).IsOptional();
            Property(m => m.FunctionalLevel).IsRequired();
            Property(m => m.WindowsConnectionSetting).IsRequired();
            Property(m => m.IsPreparing).IsRequired();
            Property(m => m.FaultState).IsRequired();
            Property(m => m.Hash).HasMaxLength(255).IsOptional();
            Property(m => m.MachineRole).IsRequired();
            // Deleting a Catalog deletes its machines, and with them whatever cascades from
            // Machine.
            HasOptional(m => m.Catalog)
                .WithMany(c => c.Machines)
                .HasForeignKey(m => m.CatalogId)
                .WillCascadeOnDelete();
            // Optional links with no cascade setting do not cascade by default, so the database
            // refuses to delete a DesktopGroup or Hypervisor while machines still reference it.
            HasOptional(m => m.DesktopGroup)
                .WithMany(dg => dg.Machines)
                .HasForeignKey(m => m.DesktopGroupId);
            HasOptional(m => m.Hypervisor)
                .WithMany(h => h.Machines)
                .HasForeignKey(m => m.HypervisorId);
        }
    }
}
