/*
 * A join row linking one probe rule to one probe endpoint through RuleId and EndPointId.
 */
namespace Obrotro.Monitor.Model
{
    [TableInfo(Name = "ProbeRuleEndPoint")]
    public class ProbeRuleEndPoint
    {
        public ProbeRuleEndPoint()
        {
        }

        public int RuleId { get; set; }

        public int EndPointId { get; set; }

        public virtual ProbeRule ProbeRule { get; set; }

        public virtual ProbeEndPoint ProbeEndPoint { get; set; }
    }
}
