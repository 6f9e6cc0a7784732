/*
 * Converts between objects and JSON text with DataContractJsonSerializer over an in-memory buffer.
 * UTF-8 is the byte encoding in both directions. ToObject is the reverse step, and UploadClient
 * uses it to read the service's reply.
 */
using System.Text;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security;

namespace Obrotro.MSILogAnalyzer
{
    public static class JsonSerialiser
    {
         public static string ToJson<T>(T obj)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, obj);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// The serializer is built for T, so the JSON must match T's data contract. ReadObject
        /// throws on malformed text.
        /// </summary>
        public static T ToObject<T>(string jsonStr)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(jsonStr)))
            {
                return (T)serializer.ReadObject(ms);
            }
        }
    }

}
