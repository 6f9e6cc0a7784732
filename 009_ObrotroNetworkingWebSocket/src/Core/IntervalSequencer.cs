using System;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Base of the <see cref="IIntervalSequencer"/>s, with the library's default first and longest intervals.
    /// </summary>
    public abstract class IntervalSequencer : IIntervalSequencer
    {
        public static TimeSpan DefaultInitialInterval => TimeSpan.FromSeconds(1);

        public static TimeSpan DefaultMaxInterval => TimeSpan.FromSeconds(60);

        public TimeSpan InitialInterval { get; set; } = DefaultInitialInterval;

        public TimeSpan MaxInterval { get; set; } = DefaultMaxInterval;

        public abstract bool IsReset { get; }

        public abstract void Reset();

        public abstract TimeSpan GetNext();
    }

    /// <summary>
    /// Intervals that grow from <see cref="IntervalSequencer.InitialInterval"/> as the Fibonacci numbers up to
    /// <see cref="IntervalSequencer.MaxInterval"/>, where they stay until <see cref="Reset"/>.
    /// </summary>
    public sealed class FibonacciIntervalSequencer : IntervalSequencer
    {
        private FibonacciTimeSpan m_sequence;

        public override bool IsReset => m_sequence == null || m_sequence.IsReset;

        public override void Reset()
        {
            m_sequence = null;
        }

        public override TimeSpan GetNext()
        {
            if (m_sequence == null)
            {
                m_sequence = new FibonacciTimeSpan(InitialInterval, MaxInterval);
            }

            return m_sequence.GetNext();
        }
    }
}
