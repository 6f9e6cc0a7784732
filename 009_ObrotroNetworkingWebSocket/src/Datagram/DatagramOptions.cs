using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace Obrotro.Networking.WebSocket.Datagram
{
    /// <summary>
    ///   Holds options used to configure DTLS data processing.
    /// </summary>
    public sealed class DatagramOptions
    {
        /// <summary>
        /// The client reads these fields directly when it starts.
        /// </summary>
        internal DatagramService m_datagramService;
        internal Encoding m_encoding;

        /// <summary>
        /// Non-zero means read-only. Updated with Interlocked, and every increment needs a matching
        /// decrement.
        /// </summary>
        private int m_readOnlyCounter;

        /// <summary>
        ///   Initializes new instance of the class.
        /// </summary>
        public DatagramOptions()
        {
        }

        /// <summary>
        ///   The inbound datagram service.
        /// </summary>
        /// <value>The inbound datagram service.</value>
        /// <seealso cref="DatagramService" />
        public DatagramService Inbound
        {
            get { return m_datagramService; }
            set
            {
                // Throws while a client using these options is started.
                ThrowIfReadOnly();
                m_datagramService = value;
            }
        }

        /// <summary>
        ///   The message encoding.
        /// </summary>
        /// <value>The message encoding.</value>
        public Encoding Encoding
        {
            get { return m_encoding; }
            set
            {
                ThrowIfReadOnly();
                m_encoding = value;
            }
        }

        private void ThrowIfReadOnly()
        {
            if (IsReadOnly)
            {
                throw new System.InvalidOperationException("Options cannot be changed while started.");
            }
        }

        internal bool IsReadOnly
        {
            get { return m_readOnlyCounter != 0; }
            set
            {
                if (value)
                {
                    Interlocked.Increment(ref m_readOnlyCounter);
                }
                else
                {
                    Interlocked.Decrement(ref m_readOnlyCounter);
                }
            }
        }

        /// <summary>
        ///   The default message encoding.
        /// </summary>
        public static readonly Encoding DefaultEncoding = Encoding.GetEncoding(65001, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
    }
}
