/*
 * A data-contract record naming a test, the component it checked and that component's status, with
 * every property serialized as a data member.
 */
namespace Obrotro.EnvTest.Interfaces
{
    using System.Runtime.Serialization;
    using Obrotro.EnvTest.Interfaces.Core;

    /// <summary>The outcome of an environment test for one component.</summary>
    [DataContract]
    public class EnvTestComponentResult
    {
        [DataMember]
        public string TestId { get; set; }

        [DataMember]
        public string TestComponentTarget { get; set; }

        [DataMember]
        public EnvTestComponentStatus TestComponentStatus { get; set; }
    }
}
