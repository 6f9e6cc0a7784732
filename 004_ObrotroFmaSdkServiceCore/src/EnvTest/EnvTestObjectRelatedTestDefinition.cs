/*
 * A data contract that pairs one platform object with the tests that apply to it, the service
 * owning them, and a query time.
 */
namespace Obrotro.EnvTest.Interfaces
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>The tests of a service that apply to one platform object.</summary>
    [DataContract]
    public class EnvTestObjectRelatedTestDefinition
    {
        [DataMember]
        public EnvTestPlatformObjectId ObjectId { get; set; }

        [DataMember]
        public DateTime QueryTime { get; set; }

        [DataMember]
        public string ServiceOwner { get; set; }

        /// <summary>
        /// Stays null until it is set or filled in by deserialization.
        /// </summary>
        [DataMember]
        public List<EnvTestDefinition> RelatedTests { get; set; }
    }
}
