namespace Obrotro.Monitor.Repository.Mappings
{
    using System.Data.Entity.ModelConfiguration;
    using Obrotro.Monitor.Model;

    /// <summary>
    /// Defines the relational properties of the ProbeDesktop.
    /// </summary>
    public class ProbeDesktopMap : EntityTypeConfiguration<ProbeDesktop>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProbeDesktopMap"/> class.
        /// </summary>
        public ProbeDesktopMap()
        {
            //Defines the table and database that this entity is mapped to
            this.ToTable("ProbeDesktop", "MonitorData");

            // Defines the primary key.
            this.HasKey(c => c.Id);

            // Entity Framework rejects values longer than 50 characters before they reach the
            // database, so this limit must track the column width.
            this.Property(c => c.DesktopBrokerId).IsRequired().HasMaxLength(50);
            this.Property(c => c.DesktopName).IsRequired().HasMaxLength(50);
            // LifecycleState and LastModifiedDate must both be set on every save, or validation
            // fails.
            this.Property(c => c.LifecycleState).IsRequired();
            this.Property(c => c.LastModifiedDate).IsRequired();

            // Relationship with DesktopGroup
            this.HasRequired(pe => pe.DesktopGroup).WithMany(p => p.DesktopGroupDesktop).HasForeignKey(pe => pe.DesktopGroupId).WillCascadeOnDelete();
        }
    }
}
