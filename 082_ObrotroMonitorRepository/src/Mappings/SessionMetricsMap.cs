/*
 * Maps per-session round-trip measurements to MonitorData.SessionMetrics with a database-generated
 * Id, and each row must reference the Session whose SessionMetrics collection lists it.
 */
using System.Data.Entity.ModelConfiguration;
using Obrotro.Monitor.Model;
using System.ComponentModel.DataAnnotations.Schema;

namespace Obrotro.Monitor.Repository.Mappings
{
    public class SessionMetricsMap : EntityTypeConfiguration<SessionMetrics>
    {
        /// <summary>
        /// Constructor for establishing mapping for SessionMetrics
        /// </summary>
        public SessionMetricsMap()
        {
            this.ToTable("SessionMetrics", "MonitorData");
            // Id is an identity column, so the database assigns it on insert, and several samples
            // for one session at the same CollectedDate can be stored.
            this.HasKey(s => s.Id).Property(s => s.Id).HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity); ;
            this.Property(s => s.CollectedDate).IsRequired();
            this.Property(s => s.SessionId).IsRequired();
            this.Property(s => s.IcaRttMS).IsRequired();
            this.Property(s => s.CreatedDate).IsRequired();
            this.Property(s => s.ModifiedDate).IsRequired();
            this.HasRequired(r => r.Session)
                .WithMany(s => s.SessionMetrics)
                .HasForeignKey(k => k.SessionId);
        }
    }
}
