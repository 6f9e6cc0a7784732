/*
 * One desktop in a probe configuration, keyed by the string broker id, with the desktop name and
 * its group's Guid and name.
 */
using System;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// The key is DesktopBrokerId.
    /// </summary>
    [DataServiceKey("DesktopBrokerId")]
    public class ProbeConfigDesktop
    {
        public ProbeConfigDesktop()
        {
        }

        public string DesktopBrokerId { get; set; }

        public string DesktopName { get; set; }

        public Guid DesktopGroupUuid { get; set; }

        public string DesktopGroupName { get; set; }
    }
}
