using System;
using Obrotro.Monitor.Model.Enums;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// The period and desktop type of a trend query; the period excludes DateFrom and includes DateTo.
    /// </summary>
    public class TrendArgument
    {
        public DateTime DateFrom { get; set; }

        public DateTime DateTo { get; set; }

        public DesktopType DesktopType { get; set; }
    }
}
