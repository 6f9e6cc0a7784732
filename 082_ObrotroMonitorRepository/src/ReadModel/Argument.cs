using System.Collections.Generic;
using Obrotro.Monitor.Model.Enums;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// A trend query's period with the desktop types and kind of desktop groups that it covers.
    /// </summary>
    public class Argument
    {
        public TrendArgument TrendArgument { get; set; }

        public List<DesktopType> DesktopTypes { get; set; }

        public DesktopKind DesktopKind { get; set; }
    }
}
