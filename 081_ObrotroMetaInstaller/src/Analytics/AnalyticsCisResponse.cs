/*
 * Data contract that maps a JSON "id" field to Id.
 */
using System.Runtime.Serialization;

namespace Obrotro.MetaInstaller.Analytics
{
    [DataContract]
    public class AnalyticsCisResponse
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }
    }
}
