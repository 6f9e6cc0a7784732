/*
 * Produces a series of delays that grow like the Fibonacci numbers and stop at a ceiling. Each
 * GetNext call moves the state one step forward until the next step would reach the maximum. Reset
 * starts the series again.
 */
using System;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Delays that grow as the Fibonacci numbers times a unit (1, 1, 2, 3, 5, 8 ... units), up to a maximum.
    /// </summary>
    public sealed class FibonacciTimeSpan
    {
        private readonly TimeSpan m_unit;
        private readonly TimeSpan m_max;
        private long m_current;
        private long m_next = 1;

        public FibonacciTimeSpan() : this(TimeSpan.FromSeconds(1), IntervalSequencer.DefaultMaxInterval)
        {
        }

        public FibonacciTimeSpan(TimeSpan unit, TimeSpan max)
        {
            m_unit = unit;
            m_max = max;
        }

        public bool IsReset => m_current == 0;

        public void Reset()
        {
            m_current = 0;
            m_next = 1;
        }

        public TimeSpan GetNext()
        {
            // The test runs before the series advances, so every delay returned here is below
            // m_max. With a 1s unit and a 10s max, the delays are 1,1,2,3,5,8 seconds. After that,
            // 13s fails the test and 10s is returned. From then on the state stays where it is, so
            // every later call returns the max until Reset.
            if (m_unit.Ticks * m_next < m_max.Ticks)
            {
                // Moves the pair one step along: (0,1) becomes (1,1), then (1,2), then (2,3).
                long next = m_current + m_next;
                m_current = m_next;
                m_next = next;
                return TimeSpan.FromTicks(m_unit.Ticks * m_current);
            }

            return m_max;
        }
    }
}
