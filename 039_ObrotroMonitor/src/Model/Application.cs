/*
 * Holds one published application as a stored entity, with creation and modification times
 * inherited from EntityBase. Its application type and lifecycle state are held in private
 * enum-typed properties and exposed as public int properties that cast in both directions. The
 * constructor starts every new instance in the Active lifecycle state. The collections link the
 * application to desktop groups, its running instances, the probe rules that target it and the
 * probe logs recorded against it.
 */
using Obrotro.Monitor.Model.Enums;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Obrotro.Monitor.Model
{
    public class Application : EntityBase
    {
        public Application ()
        {
            // Converts the enum member to its integer value and passes it through the int setter
            // below, which casts it back, so the private field ends up holding
            // LifecycleState.Active.
            LifecycleState = Convert.ToInt32 (Obrotro.Monitor.Model.Enums.LifecycleState.Active, CultureInfo.InvariantCulture);
        }

        #region Public Properties

        public Guid Id { get; set; }

        public string Name { get; set; }

        public string PublishedName { get; set; }
        private ApplicationType applicationType { get; set; }
        /// <summary>
        /// Casting an int to an enum does no range check, so an undefined number such as 99 is
        /// stored and read back as 99 rather than rejected.
        /// </summary>
        public int ApplicationType
        {
            get
            {
                return (int)applicationType;
            }
            set
            {
                applicationType = (ApplicationType)value;
            }
        }

        public bool Enabled { get; set; }

        public string AdminFolder { get; set; }
        private LifecycleState lifecycleState { get; set; }
        public int LifecycleState
        {
            get
            {
                return (int)lifecycleState;
            }
            set
            {
                lifecycleState = (LifecycleState)value;
            }
        }

        public string Path { get; set; }

        public string BrowserName { get; set; }

        public virtual IList<DesktopGroup> DesktopGroups { get; set; }

        public virtual IList<ApplicationInstance> ApplicationInstances { get; set; }

        public virtual IList<ProbeRuleApplication> ProbeRuleApplications { get; set; }

        public virtual IList<ProbeLog> ProbeLogs { get; set; }

        #endregion Public Properties
    }
}
