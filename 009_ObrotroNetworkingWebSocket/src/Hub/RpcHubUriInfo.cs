/*
 * Pairs a URI with an optional host id and properties, and formats them as a single line of text
 * using a thread-static StringBuilder.
 */
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using System;
using System.Text;

namespace Obrotro.Networking.WebSocket.Hub
{
    public class RpcHubUriInfo
    {
        public Uri Uri { get; set; }
        public string HostId { get; set; }
        public DynamicProperties Properties { get; set; }

        public override string ToString()
        {
            StringBuilder stringBuilder = ThreadStaticStringBuilder.Acquire().Append("Uri=\"").Append(Uri);
            if (HostId != null)
            {
                stringBuilder.Append("\", HostId=\"");
                stringBuilder.Append(HostId);
            }
            // Each quoted value is closed by the opening quote of the next segment, or by the
            // final quote when there are no properties; for Uri a and HostId h with no properties
            // the text is Uri="a", HostId="h".
            if (Properties != null)
            {
                stringBuilder.Append("\", ");
                Properties.ToString(stringBuilder, ", ");
            }
            else
                stringBuilder.Append('"');
            return ThreadStaticStringBuilder.ReleaseToString(stringBuilder);
        }
    }
}
