/*
 * Converts objects to and from JSON text with DataContractJsonSerializer, using UTF-8 in both
 * directions. ObjectFromFile reads a file through ToObject and logs any failure, returning
 * default(T). A null result from ObjectFromFile therefore means the file could not be read or
 * parsed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.Serialization.Json;

namespace Obrotro.MetaInstaller.Analytics
{
    public static class JsonSerialiser
    {
        public static string ToJson<T>(T obj) {
            var serialiser = new DataContractJsonSerializer(typeof(T));
            using (var stream = new MemoryStream()) {
                serialiser.WriteObject(stream, obj);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static T ToObject<T>(string jsonStr) {
            var serialiser = new DataContractJsonSerializer(typeof(T));
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(jsonStr))) {
                return (T)serialiser.ReadObject(stream);
            }
        }

        public static T ObjectFromFile<T>(string filepath) {
            try {
                return ToObject<T>(File.ReadAllText(filepath));
            } catch (Exception e) {
                Log.TraceMsg("\tex\t ObjectFromFile:{0}\r\n\tex:\t{1}", filepath, e);
            }
            return default(T);
        }
    }
}
