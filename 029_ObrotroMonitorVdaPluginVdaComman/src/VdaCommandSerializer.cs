/*
 * Converts any XmlSerializer-compatible object to a UTF-8 XML string and back, returning results
 * through out parameters. Serialization writes into a memory stream and decodes its bytes, while
 * deserialization reads straight from the string.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
    public static class VdaCommandSerializer
    {
        public static void PayloadToString<T>(T vdaCommand, out string result)
        {
            result = string.Empty;
            var serializer = new XmlSerializer(typeof(T));
            var msResult = new MemoryStream();
            // Passing false suppresses the byte order mark, so the decoded string carries no
            // leading BOM character.
            var bomUTF8 = new UTF8Encoding(false);
            using (XmlTextWriter xmlWriter = new XmlTextWriter(msResult, bomUTF8))
            {
                serializer.Serialize(xmlWriter, vdaCommand);
                xmlWriter.Close();
            }

            msResult.Close();

            // MemoryStream.ToArray still returns the buffered bytes after Close, and closing the
            // writer first flushes all output into it.
            result = Encoding.UTF8.GetString(msResult.ToArray());
        }

        public static void StringToVdaCommand<T>(string xmlData, out T result)
        {
            result = default(T);
            var deserializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
            var reader = new StringReader(xmlData);

            result = (T)deserializer.Deserialize(reader);
            reader.Close();
        }
    }
}
