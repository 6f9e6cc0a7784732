using System;
using System.Text;

namespace Obrotro.HdxWebProxy
{
    /// <summary>
    /// The request a browser sends to its proxy: "CONNECT host:port HTTP/1.1" or a request with
    /// an absolute URL ("GET http://host:port/path HTTP/1.1"), then the header lines. The bytes
    /// read after the header (the start of a body) are kept and forwarded with it.
    /// </summary>
    public class HttpRequestHeader
    {
        byte[] m_bytes;
        int m_requestLineLength;
        string m_method;
        string m_pathAndQuery;
        string m_version;
        public string host;
        public int port;
        public string url;

        /// <summary>
        /// Returns null when the bytes hold no complete header yet or the request line is not a
        /// proxy request.
        /// </summary>
        public static HttpRequestHeader parse(byte[] bytes, int count)
        {
            string text = Encoding.ASCII.GetString(bytes, 0, count);
            if (text.IndexOf("\r\n\r\n", StringComparison.Ordinal) < 0)
            {
                return null;
            }
            int lineEnd = text.IndexOf("\r\n", StringComparison.Ordinal);
            string[] parts = text.Substring(0, lineEnd).Split(' ');
            if (parts.Length != 3)
            {
                return null;
            }
            var header = new HttpRequestHeader { m_method = parts[0], m_version = parts[2], m_requestLineLength = lineEnd };
            header.m_bytes = new byte[count];
            Array.Copy(bytes, header.m_bytes, count);
            Uri uri;
            if (header.m_method == "CONNECT")
            {
                int colon = parts[1].LastIndexOf(':');
                if (colon < 0 || !Int32.TryParse(parts[1].Substring(colon + 1), out header.port))
                {
                    return null;
                }
                header.host = parts[1].Substring(0, colon);
                header.url = "https://" + header.host + "/";
            }
            else if (Uri.TryCreate(parts[1], UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttp)
            {
                header.host = uri.Host;
                header.port = uri.Port;
                header.url = parts[1];
                header.m_pathAndQuery = uri.PathAndQuery;
            }
            else
            {
                return null;
            }
            return header;
        }

        public string getMethod()
        {
            return m_method;
        }

        public string getVersion()
        {
            return m_version;
        }

        /// <summary>
        /// The request as the final server takes it: the request line with the path only, then the
        /// header lines and any body bytes as read.
        /// </summary>
        public byte[] getForwardBytes()
        {
            byte[] requestLine = Encoding.ASCII.GetBytes(m_method + " " + m_pathAndQuery + " " + m_version);
            byte[] forward = new byte[requestLine.Length + m_bytes.Length - m_requestLineLength];
            requestLine.CopyTo(forward, 0);
            Array.Copy(m_bytes, m_requestLineLength, forward, requestLine.Length, m_bytes.Length - m_requestLineLength);
            return forward;
        }
    }
}
