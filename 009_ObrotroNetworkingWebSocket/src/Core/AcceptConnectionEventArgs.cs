using System;
using System.Net;
using System.Text;
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// An event about accepting a (WebSocket) connection.
    /// </summary>
    public class AcceptConnectionEventArgs : EventArgs
    {
        /// <summary>
        /// The status code 200 means accepted; any other value means the request has been rejected
        /// and the response already sent.
        /// </summary>
        private int m_statusCode = 200; // By default, accepting receives 200.
        private readonly object ThisLock = new object();

        /// <summary>
        /// The request (and its HTTP headers, etc) and HTTP listener with a means to send a response.
        /// </summary>
        public HttpListenerContext Context { get; private set; }

        /// <summary>
        /// The WebSocket sub-protocol that the accepted client wants to use with this connection. May be <b>null</b>.
        /// </summary>
        public string SelectedSubProtocol { get; internal set; }

        internal AcceptConnectionEventArgs(HttpListenerContext httpListenerContext)
        {
            this.Context = httpListenerContext;
        }

        /// <summary>
        /// <b>true</b> while the connection is accepted (this is the default); <b>false</b> once it has been rejected.
        /// </summary>
        public bool IsAccepted => (200 == m_statusCode);

        /// <summary>
        /// Rejects the connection request with the specified HTTP status code and description.
        /// </summary>
        public void Reject(int statusCode, string statusDescription)
        {
            // 200 is reserved for the accepted state, so it cannot be used to reject.
            if (statusCode == 200) {
                throw new ArgumentException(nameof(statusCode));
            }

            // The lock makes rejection happen once; later calls return without touching the
            // response, even with another status.
            lock (ThisLock) {
                if (m_statusCode != 200) {
                    return;
                }

                this.Context.Response.StatusCode = m_statusCode = statusCode;
                this.Context.Response.StatusDescription = statusDescription;
                // Closing the response sends the status line to the client, so the Context
                // response must not be written to afterwards.
                this.Context.Response.Close(); // ".Close()" means send response code.
            }
        }

        /// <summary>
        /// Tag for accepting the connection.  May be <b>null</b>.
        /// </summary>
        public object AcceptTag { get; set; }

        /// <summary>
        /// Provides debugging information about the accept connection.  May be used for diagnostic/debugging outputs.
        /// </summary>
        public override string ToString()
        {
            // The builder starts with the opening text and must be returned through
            // ReleaseToString to be reused on this thread.
            StringBuilder stringBuilder = ThreadStaticStringBuilder.Acquire("RawUrl=\"", 512 /* estimated capacity */);
            stringBuilder.Append(this.Context.Request.RawUrl);

            var statusCode = this.Context.Response.StatusCode;

            // The remote end point is read only while the status is 200; after a rejection the
            // closed response may have disposed the request, hence the ObjectDisposedException
            // catch.
            if (statusCode == 200) {
                try {
                    stringBuilder.Append("\", RemoteEndPoint=\"");
                    stringBuilder.Append(this.Context.Request.RemoteEndPoint);
                } catch (ObjectDisposedException) {
                    // Ignore.
                }
            }

            stringBuilder.Append("\", ProtocolVersion=\"");
            stringBuilder.Append(this.Context.Request.ProtocolVersion);
            stringBuilder.Append("\", StatusCode=");
            stringBuilder.Append(statusCode);
            stringBuilder.Append(", StatusDescription=\"");
            stringBuilder.Append(this.Context.Response.StatusDescription);

            if (this.SelectedSubProtocol != null) {
                stringBuilder.Append("\", SelectedSubProtocol=\"");
                stringBuilder.Append(this.SelectedSubProtocol);
                stringBuilder.Append('"');
            } else {
                stringBuilder.Append("\", SelectedSubProtocol=null");
            }

            return ThreadStaticStringBuilder.ReleaseToString(stringBuilder);
        }
    }
}
