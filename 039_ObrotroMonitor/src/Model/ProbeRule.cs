/*
 * Maps to the ProbeRule table and defines a probe with a name, description, execution time,
 * integer probe type and an email address string, plus EntityBase timestamps. Endpoints,
 * applications and desktops attach through the ProbeRuleEndPoint, ProbeRuleApplication and
 * ProbeRuleDesktop join rows, and the rule also collects the application and desktop logs produced
 * under it.
 */
using System;
using System.Collections.Generic;
using Enums = Obrotro.Monitor.Model.Enums;

namespace Obrotro.Monitor.Model
{
    [TableInfo(Name = "ProbeRule")]
    public class ProbeRule : EntityBase
    {
        public ProbeRule()
        {
        }

        #region Instance Variables

        /// <summary>
        /// Holds the actual lifecycle value; the public int LifecycleState below reads and writes
        /// it by casting, with no check that the number is a defined member.
        /// </summary>
        private Enums.LifecycleState lifecycleState { get; set; }

        #endregion Instance Variables

        #region Public Properties

        public int Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public DateTime ExecutionTime { get; set; }

        /// <summary>
        /// Stored as a raw int with no enum wrapper, so any integer is accepted.
        /// </summary>
        public int ProbeType { get; set; }

        public string EmailAddress { get; set; }

        public int LifecycleState
        {
            get
            {
                return (int)this.lifecycleState;
            }

            set
            {
                this.lifecycleState = (Enums.LifecycleState)value;
            }
        }

        public virtual IList<ProbeRuleEndPoint> ProbeRuleEndpoints { get; set; }

        public virtual IList<ProbeRuleApplication> ProbeRuleApplications { get; set; }

        public virtual IList<ProbeLog> ProbeLogs { get; set; }

        public virtual IList<ProbeRuleDesktop> ProbeRuleDesktops { get; set; }

        public virtual IList<ProbeLogDesktop> ProbeLogsDesktop { get; set; }

        #endregion Public Properties
    }
}
