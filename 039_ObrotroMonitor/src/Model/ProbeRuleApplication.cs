/*
 * A join row linking one probe rule to one application through RuleId and ApplicationId, with
 * navigations to both.
 */
using System;

namespace Obrotro.Monitor.Model
{
    [TableInfo(Name = "ProbeRuleApplication")]
    public class ProbeRuleApplication
    {
        public ProbeRuleApplication()
        {
        }

        public int RuleId { get; set; }

        public Guid ApplicationId { get; set; }

        public virtual ProbeRule ProbeRule { get; set; }

        public virtual Application Application { get; set; }
    }
}
