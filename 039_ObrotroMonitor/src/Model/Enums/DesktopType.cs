using System;

namespace Obrotro.Monitor.Model.Enums
{
    /// <summary>
    /// Type of desktop supported by a desktop group.
    /// </summary>
    public enum DesktopType
    {
        /// <summary>
        /// Unknown type
        /// </summary>
        None,

        /// <summary>
        /// Vdi type desktop
        /// </summary>
        Vdi,

        /// <summary>
        /// RemotePC type desktop
        /// </summary>
        RemotePc,

        /// <summary>
        /// Rds type desktop
        /// </summary>
        Rds,

        /// <summary>
        /// Unknown type
        /// </summary>
        Unknown,
        Desktop,
        PublishedContent,
    }
}
