/*
 * Server-side options that extend the client options with a Url and three TimeSpan settings whose
 * setters clamp out-of-range values instead of throwing. The fields start at the defaults, which
 * lie inside each range.
 */
using System;

namespace Obrotro.Networking.WebSocket.Hub
{
	public class RpcHubServerOptions : RpcHubClientOptions
	{
		public string Url { get; set; }

		public static TimeSpan DefaultSequentialDisconnectInterval { get { return TimeSpan.FromMilliseconds(10.0); } }

		public TimeSpan SequentialDisconnectInterval
		{
			get { return this.m_sequentialDisconnectInterval; }
			set
			{
				// Only a lower bound: -5 ms and 0 both become zero, and any positive value is kept
				// unchanged.
				if (value <= TimeSpan.Zero) { value = TimeSpan.Zero; }
				this.m_sequentialDisconnectInterval = value;
			}
		}

		public static TimeSpan DefaultMinConnectionReplacedInterval { get { return TimeSpan.FromSeconds(15.0); } }
		public static TimeSpan LowestMinConnectionReplacedInterval { get { return TimeSpan.FromSeconds(1.0); } }
		public static TimeSpan HighestMinConnectionReplacedInterval { get { return TimeSpan.FromHours(1.0); } }

		public TimeSpan MinConnectionReplacedInterval
		{
			get { return this.m_minConnectionReplacedInterval; }
			set
			{
				// Clamped to between 1 second and 1 hour: 500 ms becomes 1 s, and 2 hours becomes
				// 1 hour.
				if (value < LowestMinConnectionReplacedInterval) { value = LowestMinConnectionReplacedInterval; }
				if (value > HighestMinConnectionReplacedInterval) { value = HighestMinConnectionReplacedInterval; }
				this.m_minConnectionReplacedInterval = value;
			}
		}

		public static TimeSpan DefaultConnectionReplaceRejectDelay { get { return TimeSpan.FromSeconds(15.0); } }
		public static TimeSpan LowestConnectionReplaceRejectDelay { get { return TimeSpan.Zero; } }
		public static TimeSpan HighestConnectionReplaceRejectDelay { get { return TimeSpan.FromHours(1.0); } }

		public TimeSpan ConnectionReplaceRejectDelay
		{
			get { return this.m_connectionReplaceRejectDelay; }
			set
			{
				// Clamped to between zero and 1 hour, so unlike the interval above, a zero delay
				// is allowed.
				if (value < LowestConnectionReplaceRejectDelay) { value = LowestConnectionReplaceRejectDelay; }
				if (value > HighestConnectionReplaceRejectDelay) { value = HighestConnectionReplaceRejectDelay; }
				this.m_connectionReplaceRejectDelay = value;
			}
		}

		/// <summary>
		/// The initializers assign the fields directly and bypass the setters' clamping; the
		/// defaults of 10 ms and 15 s already satisfy each bound.
		/// </summary>
		private TimeSpan m_sequentialDisconnectInterval = DefaultSequentialDisconnectInterval;
		private TimeSpan m_minConnectionReplacedInterval = DefaultMinConnectionReplacedInterval;
		private TimeSpan m_connectionReplaceRejectDelay = DefaultConnectionReplaceRejectDelay;
	}
}
