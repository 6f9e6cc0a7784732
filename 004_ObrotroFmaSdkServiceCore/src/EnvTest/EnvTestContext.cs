namespace Obrotro.EnvTest.Interfaces
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>What a test runs on, and the security contexts (SIDs) that it runs under.</summary>
    [DataContract]
    public class EnvTestContext
    {
        [DataMember]
        public EnvTestPlatformObjectId TargetObjectId { get; set; }

        [DataMember]
        public List<string> SecurityContext { get; set; }
    }
}
