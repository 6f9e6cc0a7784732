/*
 * Measures how much of a fixed timeout has passed since construction, using a Stopwatch started in
 * the constructor. Callers such as the scheduler's Stop poll HaveTime in loops and pass TimeLeft
 * to each Join, so several waits share one overall budget.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Obrotro.Networking.WebSocket.Core
{
	internal struct TimeoutTracker : IEquatable<TimeoutTracker>
	{
		private readonly TimeSpan m_timeout;
		private TimeSpan m_minTimeLeft;
		/// <summary>
		/// Stopwatch is a reference type, so copies of this struct share one running stopwatch and
		/// report the same elapsed time.
		/// </summary>
		private readonly Stopwatch m_stopwatch;



		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TimeoutTracker
		(
			TimeSpan timeout
		)
		{
			m_timeout = timeout;
			m_minTimeLeft = TimeSpan.Zero;
			m_stopwatch = Stopwatch.StartNew();
		}



		public Boolean HaveTime
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				// Strictly greater, so a zero or negative timeout reports no time from the very
				// first check.
				return m_timeout > m_stopwatch.Elapsed;
			}
		}



		public TimeSpan TimeLeft
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				TimeSpan timeLeft = m_timeout - m_stopwatch.Elapsed;
				// Clamped so callers never get a negative span; with a 10 s timeout and 12 s
				// elapsed, -2 s becomes zero.
				return timeLeft > TimeSpan.Zero ? timeLeft : TimeSpan.Zero;
			}
		}



		public TimeSpan MinTimeLeft
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return m_minTimeLeft;
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				// Zero is allowed; only negative spans are refused.
				if (value < TimeSpan.Zero)
					throw new ArgumentOutOfRangeException("value");
				m_minTimeLeft = value;
			}
		}



		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Boolean operator ==(TimeoutTracker left, TimeoutTracker right)
		{
			return Equals(left, right);
		}



		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Boolean operator !=(TimeoutTracker left, TimeoutTracker right)
		{
			return !Equals(left, right);
		}



		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Boolean Equals(TimeoutTracker other)
		{
			return Equals(this, other);
		}



		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Boolean Equals(TimeoutTracker left, TimeoutTracker right)
		{
			// Elapsed is read from each stopwatch at slightly different moments, so trackers are
			// equal only when those readings match.
			return left.m_timeout == right.m_timeout
				&& left.m_minTimeLeft == right.m_minTimeLeft
				&& left.m_stopwatch.Elapsed == right.m_stopwatch.Elapsed;
		}



		public override Boolean Equals(object obj)
		{
			return obj is TimeoutTracker && Equals(this, (TimeoutTracker)obj);
		}



		public override Int32 GetHashCode()
		{
			// Uses the stopwatch object's hash rather than its elapsed time.
			return m_timeout.GetHashCode() ^ m_minTimeLeft.GetHashCode() ^ m_stopwatch.GetHashCode();
		}
	}
}
