/*
 * Maps to the ProbeDesktop table and describes a desktop that probes target. It stores a string
 * broker identifier, a name, its desktop group and its own LastModifiedDate, since it does not
 * inherit EntityBase. LifecycleState is a raw int here, not the enum-wrapped form used elsewhere.
 * ProbeDesktops holds the ProbeRuleDesktop links to rules, and ProbeLogsDesktop holds its probe
 * runs.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Monitor.Model
{
    [TableInfo(Name = "ProbeDesktop")]
    public class ProbeDesktop
    {
        #region Instantiation

        /// <summary>
        /// Initializes a new instance of the <see cref="ProbeDesktop"/> class.
        /// </summary>
        public ProbeDesktop()
        {
        }

        #endregion Instantiation

        #region Public Properties

        public Guid Id { get; set; }

        public string DesktopBrokerId { get; set; }

        public string DesktopName { get; set; }

        public Guid DesktopGroupId { get; set; }

        public int LifecycleState { get; set; }

        public DateTime LastModifiedDate { get; set; }

        public virtual DesktopGroup DesktopGroup { get; set; }

        public virtual IList<ProbeRuleDesktop> ProbeDesktops { get; set; }

        public virtual IList<ProbeLogDesktop> ProbeLogsDesktop { get; set; }

        #endregion Public Properties
    }
}
