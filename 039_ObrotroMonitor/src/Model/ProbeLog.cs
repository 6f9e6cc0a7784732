/*
 * Maps to the ProbeLog table and records one application probe run by a user from an endpoint,
 * with its start time, overall result flag and per-stage ProbeResults. RuleId and SessionKey are
 * nullable, so a log can exist without a rule or a session; PendingSessionMapping is a separate
 * flag. CreatedDate is declared here because the class does not inherit EntityBase.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Monitor.Model
{
    [TableInfo(Name = "ProbeLog")]
    public class ProbeLog
    {
        public ProbeLog()
        {
        }

        #region Public Properties

        public long Id { get; set; }

        public string UserName { get; set; }

        public DateTime ProbeStartTime { get; set; }

        public virtual ProbeEndPoint ProbeEndPoint { get; set; }

        public int EndPointId { get; set; }

        public int? RuleId { get; set; }

        public Guid ApplicationId { get; set; }

        public bool ProbeLogResult { get; set; }

        public bool PendingSessionMapping { get; set; }

        public Guid? SessionKey { get; set; }

        public DateTime CreatedDate { get; set; }

        public virtual ProbeRule ProbeRule { get; set; }

        public virtual Session Session { get; set; }

        public virtual Application Application { get; set; }

        public virtual IList<ProbeResult> ProbeResults { get; set; }

        #endregion Public Properties
    }
}
