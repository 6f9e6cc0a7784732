using System.ComponentModel;

namespace Obrotro.Monitor.Model.Enums
{
    /// <summary>
    /// An enumeration that describes the various entities that a notification can be targeted to while 
    /// firing an aggregate rule.
    /// </summary>
    [Description("thumbprint=p6hrmD3GNTVo0lrZWwe7F2s+GEq0LZD0oLonesIYa7U=")]
    public enum NotificationRuleTargetType
    {
        /// <summary>
        /// Unknown.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Site
        /// </summary>
        Site = 1,

        /// <summary>
        /// Controller
        /// </summary>
        Controller = 2,

        /// <summary>
        /// Desktop group
        /// </summary>
        DesktopGroup = 3,

        /// <summary>
        /// Catalog
        /// </summary>
        Catalog = 4,

        /// <summary>
        /// RDS Worker
        /// </summary>
        RdsWorker= 5,

        /// <summary>
        /// VDI
        /// </summary>
        Vdi = 6,

        /// <summary>
        /// User
        /// </summary>
        User = 7,
        Computer,
        Machine,
    }
}
