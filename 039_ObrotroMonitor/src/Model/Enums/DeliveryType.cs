using System.Linq;

namespace Obrotro.Monitor.Model.Enums
{
    /// <summary>
    /// Specifies what types of resources are served by your delivery group: applications, desktops, or both.
    /// </summary>
    public enum DeliveryType
    {
        /// <summary>
        /// Delivers desktops but not applications
        /// </summary>
        DesktopsOnly,

        /// <summary>
        /// Delivers applications from RDS or dedicated desktops but not desktops
        /// </summary>
        AppsOnly,

        /// <summary>
        /// Delivers both desktops and applications
        /// </summary>
        /// <remarks>Delivers desktops from any type of catalog.</remarks>
        DesktopsAndApps
    }
}
