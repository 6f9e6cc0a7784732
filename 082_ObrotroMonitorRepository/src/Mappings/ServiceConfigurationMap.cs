namespace Obrotro.Monitor.Repository.Mappings
{
    using Obrotro.Monitor.Model;
    using System.Data.Entity.ModelConfiguration;

    /// <summary>
    /// Defines an association between the entity and the database table.
    /// </summary>
    public class ServiceConfigurationMap : EntityTypeConfiguration<ServiceConfiguration>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceConfigurationMap"/> class.
        /// </summary>
        public ServiceConfigurationMap()
        {
            // Mapping to the corresponding table
            this.ToTable("ServiceConfiguration", "MonitorData");

            // Defines the Name property as the primary key.
            this.HasKey(c => c.Name);
            // Name is the key, so each setting name holds exactly one row, and saving a setting
            // with a null Value fails validation.
            this.Property(c => c.Value).IsRequired();
        }
    }
}
