namespace Obrotro.EnvTest.Interfaces
{
    using System.Runtime.Serialization;

    /// <summary>The object of the platform that an environment test runs on.</summary>
    [DataContract]
    public class EnvTestPlatformObjectId
    {
        [DataMember]
        public string ObjectType { get; set; }

        [DataMember]
        public string ObjectId { get; set; }
    }
}
