/*
 * A join row linking one probe rule to one probe desktop through RuleId and DesktopId.
 */
using System;

namespace Obrotro.Monitor.Model
{
    [TableInfo(Name = "ProbeRuleDesktop")]
    public class ProbeRuleDesktop
    {
        public ProbeRuleDesktop()
        {
        }

        public int RuleId { get; set; }

        public Guid DesktopId { get; set; }

        public virtual ProbeRule ProbeRule { get; set; }

        public virtual ProbeDesktop Desktop { get; set; }
    }
}
