namespace Obrotro.Monitor.DataService
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel.Channels;
    using Obrotro.Monitor.InterService;
    using Obrotro.Monitor.Logic;

    public class StubbedUserObjects : IUserObjects
    {
        private List<BrokerController> _controllers;

        /// <summary>Used by the tests as a simple way to create a UserObjects object.</summary>
        public StubbedUserObjects()
        {
            // Controllers starts as an empty list so ControllerUuids can be read before any
            // controllers are assigned.
            Controllers = new List<BrokerController>();
            // Without a context, VirtualSiteContext reads null for the life of this object,
            // because it has no setter.
            _virtualSiteContext = null;
        }

        public StubbedUserObjects(MonitorVirtualSiteContextBase virtualSiteContext)
        {
            Controllers = new List<BrokerController>();
            _virtualSiteContext = virtualSiteContext;
        }
        #region IUserObjects members

        /// <summary>
        /// These are the desktop groups which this user can see
        /// </summary>
        private FmaServiceObjects _desktopgroups;

        /// <summary>
        /// These are the catalogs which this user can see
        /// </summary>
        private FmaServiceObjects _catalogs;

        /// <summary>
        /// The ids of all the desktop groups this user can see
        /// </summary>
        public FmaServiceObjects DesktopGroups
        {
            get
            {
                return _desktopgroups;
            }
            set
            {
                _desktopgroups = value;
            }
        }

        /// <summary>
        /// The ids of all the catalogs this user can see
        /// </summary>
        public FmaServiceObjects Catalogs
        {
            get
            {
                return _catalogs;
            }
            set
            {
                _catalogs = value;
            }
        }

        /// <summary>
        /// Gets all the desktop groups and catalogs a user can view
        /// </summary>
        public FmaServiceObjects AllBrokerObjects
        {
            get
            {
                // Throws if DesktopGroups or Catalogs is still null. Desktop groups come first,
                // then catalogs, and duplicates are kept: 2 groups plus 3 catalogs give 5 ids.
                var brokerObjects = new List<Guid>(this.DesktopGroups.Items);
                brokerObjects.AddRange(this.Catalogs.Items);
                return new FmaServiceObjects(brokerObjects.ToArray());
            }
        }

        /// <summary>
        /// The context used to obtain this object.
        /// </summary>
        private MonitorVirtualSiteContextBase _virtualSiteContext;
        public MonitorVirtualSiteContextBase VirtualSiteContext
        {
            get
            {
                return _virtualSiteContext;
            }
        }

        /// <summary>
        /// The Controllers which this user can see
        /// </summary>
        public List<BrokerController> Controllers
        {
            get
            {
                return _controllers;
            }
            set
            {
                _controllers = value;
            }
        }

        /// <summary>
        /// Gets list of controllers by guid.
        /// </summary>
        public List<Guid> ControllerUuids
        {
            get
            {
                // Builds a new list on every read, so adding to the result does not change
                // Controllers. Throws if Controllers has been set to null.
                return Controllers.Select(x => x.Uuid).ToList();
            }
        }

        /// <summary>
        /// A flag indicating whether this user has all of admin rights.
        /// </summary>
        public bool IsScopeAll
        {
            // Always false, so this stub never grants access to every object.
            get { return false; }
        }

        /// <summary>
        /// A flag indicating whether the admin user has access to the dismiss alert links.
        /// </summary>
        public bool DissmissAlertsEnabled
        {
            // Always false, so the dismiss alert links stay hidden for this stub.
            get { return false; }
        }

        /// <summary>
        /// Full access to catalogs. 
        /// </summary>
        public bool CatalogFullAccess { get; set; }

        /// <summary>
        /// Full access to controllers.
        /// </summary>
        public bool ControllerFullAccess { get; set; }

        /// <summary>
        /// Full access to desktop groups.
        /// </summary>
        public bool DesktopGroupFullAccess { get; set; }

        public bool DelegatedAdminChecked { get; set; }
        #endregion
    }
}
