/*
 * A serializable description of a published test: its id, the type of object it targets, its scope
 * and the suites it belongs to.
 */
namespace Obrotro.EnvTest.Interfaces
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>A test that a service publishes.</summary>
    [DataContract]
    public class EnvTestDefinition
    {
        [DataMember]
        public string TestId { get; set; }

        [DataMember]
        public string TargetObjectType { get; set; }

        [DataMember]
        public string TestScope { get; set; }

        /// <summary>
        /// Starts as an empty list when built with new.
        /// </summary>
        [DataMember]
        public List<string> TestSuiteIds { get; set; } = new List<string>();
    }
}
