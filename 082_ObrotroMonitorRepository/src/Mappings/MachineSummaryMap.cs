/*
 * Describes to Entity Framework how MachineSummary is stored in the MonitorData schema: an
 * identity key, a required link to one desktop group, and required date and count columns. Every
 * setting is applied in the constructor.
 */
using Obrotro.Monitor.Model;
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;

namespace Obrotro.Monitor.Repository.Mappings
{
    /// <summary>
    /// Mapping for MachineSummary.
    /// </summary>
    public class MachineSummaryMap : EntityTypeConfiguration<MachineSummary>
    {
        /// <summary>
        /// Constructor for establishing mapping for MachineSummary
        /// </summary>
        public MachineSummaryMap()
        {
            this.ToTable("MachineSummary", "MonitorData");
            // The database assigns Id on insert, and Entity Framework reads the value back after
            // saving.
            this.HasKey(ms => ms.Id).Property(ms => ms.Id).HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            this.Property(ms => ms.CreatedDate).IsRequired();
            this.Property(ms => ms.ModifiedDate).IsRequired();
            // WithMany() with no argument leaves DesktopGroup without a collection of its
            // summaries.
            this.HasRequired(ms => ms.DesktopGroup).WithMany().HasForeignKey(ms => ms.DesktopGroupId);
            this.Property(ms => ms.SummaryDate).HasColumnType("smalldatetime").IsRequired();
            this.Property(ms => ms.Granularity).IsRequired();
            this.Property(ms => ms.PoweredOnMachinesCount).IsRequired();
            this.Property(ms => ms.RegisteredMachinesCount).IsRequired();
            this.Property(ms => ms.MachinesInMaintenanceModeCount).IsRequired();
            this.Property(ms => ms.MachinesCount).IsRequired();
        }
    }
}
