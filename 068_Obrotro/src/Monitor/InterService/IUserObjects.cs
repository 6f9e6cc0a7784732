namespace Obrotro.Monitor.InterService
{
    using System;    
    using System.Collections.Generic;
    using Obrotro.Monitor.Common;

    /// <summary>
    /// Objects a delegated administrator may see. Each FullAccess flag and DelegatedAdminChecked is
    /// settable, so callers set them after the scope lookup. Until DelegatedAdminChecked is true,
    /// the scoped collections and flags may not yet reflect that lookup. Controllers and
    /// ControllerUuids are exposed as separate lists; this interface does not require that they
    /// match.
    /// </summary>
    public interface IUserObjects
    {
        /// <summary>
        ///  Accessor for user scoped desktop groups.
        /// </summary>
        FmaServiceObjects DesktopGroups { get; }

        /// <summary>
        ///  Accessor for user scoped catalogs.
        /// </summary>
        FmaServiceObjects Catalogs { get; }

        /// <summary>
        ///  Accessor for user scoped brokers.
        /// </summary>
        FmaServiceObjects AllBrokerObjects { get; }

        /// <summary>
        /// Accessor for all controllers of a site.
        /// </summary>
        List<BrokerController> Controllers { get; }

        /// <summary>
        /// Accessor for Controller Uuids.
        /// </summary>
        List<Guid> ControllerUuids { get; }

        /// <summary>
        /// Indicates if delegate admin scope is All.
        /// </summary>
        bool IsScopeAll { get; }

        /// <summary>
        /// Indicates if data can be dismissed based on scopes.
        /// </summary>
        bool DissmissAlertsEnabled { get; }

        /// <summary>
        /// Indicates if user has full access to virtual hosting objects.
        /// </summary>
        bool CatalogFullAccess { get; set; }
        
        /// <summary>
        /// Indicates if user has full access to Controllers.
        /// </summary>
        bool ControllerFullAccess { get; set; }

        /// <summary>
        /// Indicates if user has full access to DesktopGroups.
        /// </summary>
        bool DesktopGroupFullAccess { get; set; }

        /// <summary>
        /// Indicates if the data has been fetched.
        /// </summary>
        bool DelegatedAdminChecked { get; set; }
    }
}
