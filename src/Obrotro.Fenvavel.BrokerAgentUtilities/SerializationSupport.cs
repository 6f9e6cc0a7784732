/*
 * Turns an object into an XML string with DataContractSerializer and back. Both directions build
 * the serializer for the static type T, so a round trip must use the same T.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace Obrotro.Fenvavel.BrokerAgentUtilities
{
    /// <summary>Saved state as data-contract XML.</summary>
    public static class SerializationSupport
    {
        public static string Serialize<T>(T value)
        {
            using (var writer = new StringWriter())
            {
                // The XmlWriter is disposed before the StringWriter is read, so its buffered
                // output has been flushed into the string.
                using (var xml = XmlWriter.Create(writer))
                {
                    new DataContractSerializer(typeof(T)).WriteObject(xml, value);
                }
                return writer.ToString();
            }
        }

        public static T Deserialize<T>(string data)
        {
            using (var reader = XmlReader.Create(new StringReader(data)))
            {
                return (T)new DataContractSerializer(typeof(T)).ReadObject(reader);
            }
        }
    }
}
