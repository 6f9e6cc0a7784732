using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model;

namespace Obrotro.Monitor.Repository.Mappings
{
    /// <summary>
    /// Mapping for SessionAutoReconnect, one auto-reconnect event per row.
    /// </summary>
    public class SessionAutoReconnectMap : EntityTypeConfiguration<SessionAutoReconnect>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public SessionAutoReconnectMap()
        {
            // This file sits outside MonitorData yet uses the same namespace and the MonitorData
            // schema as the other maps.
            this.ToTable("SessionAutoReconnect", "MonitorData");

            // Specifies the PK property(s) of the entity
            this.HasKey(p => p.Id);

            // Mapping for the properties
            this.Property(p => p.SessionKey).IsRequired();

            // Connection, count, type and time are all required for an event row.
            this.Property(p => p.ConnectionId).IsRequired();

            this.Property(p => p.AutoReconnectCount).IsRequired();

            this.Property(p => p.AutoReconnectType).IsRequired();

            this.Property(p => p.EventTimestamp).IsRequired();

            // Only CreatedDate is mapped here; there is no ModifiedDate as in the other maps.
            this.Property(p => p.CreatedDate).IsRequired();

            // Specifies the relationship between the fields of the entity mapped to the DB and the entities primary key
            this.HasRequired(se => se.Session)
                .WithMany(sr => sr.SessionAutoReconnects)
                .HasForeignKey(s => s.SessionKey)
                .WillCascadeOnDelete(true);
        }
    }
}
