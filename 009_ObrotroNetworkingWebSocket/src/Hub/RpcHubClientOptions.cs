/*
 * Holds the settings a hub client applies to its RPC connections and reconnect timing. Each
 * setting has a static Default and, where limited, static Lowest and Highest bounds, and several
 * of these are read from RpcClient or RpcOptions on each access. Bounded setters clamp
 * out-of-range values to the nearest bound instead of throwing. The backing fields start at the
 * defaults, so a new instance works without any setting changed.
 */
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;
using System;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.ServiceModel;

namespace Obrotro.Networking.WebSocket.Hub
{
    public class RpcHubClientOptions
    {
        // Defaults limits
        public static TimeSpan DefaultSendTimeout { get { return RpcClient.DefaultSendTimeout; } }
        public static TimeSpan LowestSendTimeout { get { return RpcClient.LowestSendTimeout; } }
        public static TimeSpan HighestSendTimeout { get { return RpcClient.HighestSendTimeout; } }
        /// <summary>
        /// Clamped into the range from LowestSendTimeout to HighestSendTimeout; a value below the
        /// lowest is stored as exactly LowestSendTimeout, and no exception is thrown.
        /// </summary>
        public TimeSpan SendTimeout
        {
            get { return m_sendTimeout; }
            set
            {
                if (value < LowestSendTimeout)
                    value = LowestSendTimeout;
                if (value > HighestSendTimeout)
                    value = HighestSendTimeout;
                m_sendTimeout = value;
            }
        }

        /// <summary>
        /// Default 0, floor -1. Values below -1 are raised to -1, and there is no upper bound; the
        /// meaning of 0 and -1 is left to the code that reads this option.
        /// </summary>
        public static int DefaultMaxDispatchConcurrency { get { return 0; } }
        public static int LowestMaxDispatchConcurrency { get { return -1; } }
        public int MaxDispatchConcurrency
        {
            get { return m_maxDispatchConcurrency; }
            set
            {
                if (value < LowestMaxDispatchConcurrency)
                    value = LowestMaxDispatchConcurrency;
                m_maxDispatchConcurrency = value;
            }
        }
        
        public static TimeSpan DefaultMaxDispatchThreadIdleTime { get { return TimeSpan.FromMinutes(1.0); } }
        public static TimeSpan LowestMaxDispatchThreadIdleTime { get { return TimeSpan.FromSeconds(10.0); } }
        /// <summary>
        /// Lower bound only: 5 seconds is stored as 10 seconds, while any larger value, such as 2
        /// hours, is kept as given.
        /// </summary>
        public TimeSpan MaxDispatchThreadIdleTime
        {
            get { return m_maxDispatchThreadIdleTime; }
            set
            {
                if (value < LowestMaxDispatchThreadIdleTime)
                    value = LowestMaxDispatchThreadIdleTime;
                m_maxDispatchThreadIdleTime = value;
            }
        }

        public static int DefaultMaxBatchSize { get { return RpcOptions.DefaultMaxBatchSize; } }
        public static int LowestMaxBatchSize { get { return RpcOptions.LowestMaxBatchSize; } }
        /// <summary>
        /// Lower bound only, taken from RpcOptions; there is no upper clamp.
        /// </summary>
        public int MaxBatchSize
        {
            get { return m_maxBatchSize; }
            set
            {
                if (value < LowestMaxBatchSize)
                    value = LowestMaxBatchSize;
                m_maxBatchSize = value;
            }
        }

        public static short DefaultMaxPendingAcks { get { return RpcOptions.DefaultMaxPendingAcks; } }
        public static short LowestMaxPendingAcks { get { return RpcOptions.LowestMaxPendingAcks; } }
        public static short HighestMaxPendingAcks { get { return RpcOptions.HighestMaxPendingAcks; } }
        public short MaxPendingAcks
        {
            get { return m_maxPendingAcks; }
            set
            {
                // An unchanged value returns early and leaves the field as it is; any other value
                // is clamped between LowestMaxPendingAcks and HighestMaxPendingAcks.
                if (value == m_maxPendingAcks)
                    return;
                if (value < LowestMaxPendingAcks)
                    value = LowestMaxPendingAcks;
                if (value > HighestMaxPendingAcks)
                    value = HighestMaxPendingAcks;
                m_maxPendingAcks = value;
            }
        }

        public static bool DefaultSendMultipleAcks { get { return RpcOptions.DefaultSendMultipleAcks; } }
        public bool SendMultipleAcks
        {
            get { return m_sendMultipleAcks; }
            set { m_sendMultipleAcks = value; }
        }

        public static CompressionLevel DefaultCompressionLevel { get { return System.IO.Compression.CompressionLevel.Optimal; } }
        /// <summary>
        /// Nullable, so null can be stored separately from every CompressionLevel value; the field
        /// starts at Optimal.
        /// </summary>
        public CompressionLevel? CompressionLevel
        {
            get { return m_compressionLevel; }
            set { m_compressionLevel = value; }
        }

        public static bool DefaultUseJsonEncoding { get { return true; } }
        public bool UseJsonEncoding
        {
            get { return m_useJsonEncoding; }
            set { m_useJsonEncoding = value; }
        }

        /// <summary>
        /// Has no static Default property of its own; the field starts from
        /// RpcOptions.DefaultBytesEnabled.
        /// </summary>
        public bool BytesEnabled
        {
            get { return m_bytesEnabled; }
            set { m_bytesEnabled = value; }
        }

        public static bool DefaultFavorSynchronousOutbound { get { return false; } }
        public bool FavorSynchronousOutbound
        {
            get { return m_favorSynchronousOutbound; }
            set { m_favorSynchronousOutbound = value; }
        }

        public static bool DefaultDumpSerialization { get { return RpcOptions.DefaultDumpSerialization; } }
        public bool DumpSerialization
        {
            get { return m_dumpSerialization; }
            set { m_dumpSerialization = value; }
        }

        public static TimeSpan DefaultKeepAliveInterval { get { return TimeSpan.FromMinutes(1.0); } }
        /// <summary>
        /// Nullable and not clamped; starts at one minute, and null can be assigned.
        /// </summary>
        public TimeSpan? KeepAliveInterval { get; set; } = DefaultKeepAliveInterval;

        public static bool DefaultUseDefaultWebProxy { get { return true; } }
        public bool UseDefaultWebProxy { get; set; } = DefaultUseDefaultWebProxy;

        public static bool DefaultShuffleBaseUris { get { return true; } }
        public bool ShuffleBaseUris { get; set; } = DefaultShuffleBaseUris;

        public static int DefaultMaxBaseUrisToConnectTo { get { return 0; } }
        /// <summary>
        /// The setter has no bounds, so any value, including a negative one, is kept as given.
        /// </summary>
        public int MaxBaseUrisToConnectTo { get; set; } = DefaultMaxBaseUrisToConnectTo;

        /// <summary>
        /// No default is assigned, so this stays null unless set.
        /// </summary>
        private Core.IIntervalSequencer m_checkConnectionsIntervalSequencer;
        public Core.IIntervalSequencer CheckConnectionsIntervalSequencer
        {
            get { return m_checkConnectionsIntervalSequencer; }
            set { m_checkConnectionsIntervalSequencer = value; }
        }

        public static TimeSpan DefaultMinReconnectInterval { get { return TimeSpan.FromSeconds(15.0); } }
        public static TimeSpan LowestMinReconnectInterval { get { return TimeSpan.FromSeconds(1.0); } }
        public static TimeSpan HighestMinReconnectInterval { get { return TimeSpan.FromHours(1.0); } }
        /// <summary>
        /// Clamped between 1 second and 1 hour: 500 ms becomes 1 second, 2 hours becomes 1 hour,
        /// and the 15-second default is kept.
        /// </summary>
        public TimeSpan MinReconnectInterval
        {
            get { return m_minReconnectInterval; }
            set
            {
                if (value < LowestMinReconnectInterval)
                    value = LowestMinReconnectInterval;
                if (value > HighestMinReconnectInterval)
                    value = HighestMinReconnectInterval;
                m_minReconnectInterval = value;
            }
        }

        /// <summary>
        /// These initializers assign the fields directly and bypass the clamping setters, so the
        /// defaults are stored exactly as the static properties return them.
        /// </summary>
        private TimeSpan m_sendTimeout = DefaultSendTimeout;
        private int m_maxDispatchConcurrency = DefaultMaxDispatchConcurrency;
        private TimeSpan m_maxDispatchThreadIdleTime = DefaultMaxDispatchThreadIdleTime;
        private int m_maxBatchSize = DefaultMaxBatchSize;
        private short m_maxPendingAcks = DefaultMaxPendingAcks;
        private bool m_sendMultipleAcks = DefaultSendMultipleAcks;
        private CompressionLevel? m_compressionLevel = DefaultCompressionLevel;
        private bool m_useJsonEncoding = DefaultUseJsonEncoding;
        private bool m_bytesEnabled = RpcOptions.DefaultBytesEnabled;
        private bool m_favorSynchronousOutbound = DefaultFavorSynchronousOutbound;
        private bool m_dumpSerialization = DefaultDumpSerialization;
        private TimeSpan m_minReconnectInterval = DefaultMinReconnectInterval;
    }
}
