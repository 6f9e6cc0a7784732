/*
 * Data contract holding the single "id" value of a response, set once through the constructor.
 */
using System.Runtime.Serialization;

namespace Obrotro.MSILogAnalyzer
{
    [DataContract]
    public class CisResponse
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        public CisResponse(string res)
        {
            this.Id = res;
        }
    }
}
