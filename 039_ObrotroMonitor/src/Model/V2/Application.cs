#region

using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Collections.Generic;
using System.Globalization;
using Obrotro.Monitor.Model.Enums;

#endregion

namespace Obrotro.Monitor.Model.V2
{
    /// <summary>
    ///     Represents a unique application
    /// </summary>
    public class Application : EntityBase
    {
        /// <summary>
        /// A new application starts as Active. It goes through Convert.ToInt32 so the stored value
        /// is the enum's underlying integer.
        /// </summary>
        public Application()
        {
            LifecycleState = Convert.ToInt32(Enums.LifecycleState.Active, CultureInfo.InvariantCulture);
        }

        /// <summary>
        ///     Application GUID.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        ///     The name of the application.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        ///     The name that is shown in the Start menu of the desktop receiver.
        /// </summary>
        public string PublishedName { get; set; }

        /// <summary>
        ///     The type of the application.
        /// </summary>
        private ApplicationType applicationType { get; set; }
        /// <summary>
        /// The application type is kept as an enum and exposed as Int32. Values outside the enum
        /// pass through the cast unchanged.
        /// </summary>
        public Int32 ApplicationType { get
            {
                return (int) applicationType;
            }
            set
            {
                applicationType = (ApplicationType) value;
            }
        }

        /// <summary>
        ///     Indicates whether or not the application is enabled.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        ///     The path to the folder where the application is defined in the admin console Applications View, with a leading
        ///     back slash "\" (Public Folder) and trailing back slash "\". For example, \Finance\.
        /// </summary>
        public string AdminFolder { get; set; }

        /// <summary>
        ///     SessionDB enforced lifecycle state of application.
        /// </summary>
        private LifecycleState lifecycleState { get; set; }
        /// <summary>
        /// Lifecycle state uses the same int-to-enum pattern as the other entities. Setting and
        /// then getting a value returns the same integer.
        /// </summary>
        public Int32 LifecycleState { get
            {
                return (int) lifecycleState;
            }
            set
            {
                lifecycleState = (LifecycleState) value;
            }
        }

        /// <summary>
        ///     List of delivery group associated with application.
        /// </summary>
        public virtual IList<DesktopGroup> DesktopGroups { get; set; }

        /// <summary>
        /// A list of application instances invoking this application
        /// This property is defined ONLY for the purposes of cascading 'DELETE' statements.
        /// The DAL should NEVER get to this method
        /// </summary>
        public virtual IList<ApplicationInstance> ApplicationInstances { get; set; }
    

        // Read by the later read side (V2 session repository); not mapped, as no schema of the tree holds them.
        [NotMapped]
        public IList<ApplicationUsage> ApplicationUsages { get; set; }
    }
}
