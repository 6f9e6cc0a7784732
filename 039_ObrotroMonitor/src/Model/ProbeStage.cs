/*
 * A named probe stage with an int Id, referenced by both application and desktop stage results.
 */
using System.Collections.Generic;

namespace Obrotro.Monitor.Model
{
    [TableInfo(Name = "ProbeStage")]
    public class ProbeStage
    {
        public ProbeStage()
        {
        }

        public int Id { get; set; }

        public string Name { get; set; }

        public virtual IList<ProbeResult> ProbeResults { get; set; }

        public virtual IList<ProbeResultDesktop> ProbeResultsDesktop { get; set; }
    }
}
