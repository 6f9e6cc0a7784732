using System.IO;
using System.Xml.Serialization;
using Obrotro.PZ.PowerShellManager;
using Obrotro.VirtApp.Vda.Common;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// The messages between the App-V service and its clients: a Request or Response as XML, framed on the pipe by
    /// StreamString.
    /// </summary>
    public static class ServiceBrokerProtocolHelper
    {
        /// <summary>Sends one request, reads its response, and closes the stream.</summary>
        public static Response SendRequest(Request request, Stream stream)
        {
            using (stream)
            {
                var ss = new StreamString(stream);
                ss.WriteString(Serialize(request));
                return Deserialize<Response>(ss.ReadString());
            }
        }

        public static string Serialize<T>(T value)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value);
                return writer.ToString();
            }
        }

        public static T Deserialize<T>(string text)
        {
            using (var reader = new StringReader(text))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
