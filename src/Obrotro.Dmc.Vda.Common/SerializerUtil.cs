namespace Obrotro.Dmc.Vda.Common
{
    using System.IO;
    using System.Runtime.Serialization;

    /// <summary>Turns the payloads and replies of the plug-in's commands into bytes and back (data contract XML).</summary>
    public static class SerializerUtil
    {
        public static byte[] SerializePayload<T>(T payload)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractSerializer(typeof(T)).WriteObject(stream, payload);
                return stream.ToArray();
            }
        }

        public static T DeserializePayload<T>(byte[] payload)
        {
            using (var stream = new MemoryStream(payload))
            {
                return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
            }
        }
    }
}
