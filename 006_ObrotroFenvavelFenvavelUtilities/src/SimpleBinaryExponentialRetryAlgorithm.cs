using System;
using Obrotro.Fma.Sdk.Utilities;

namespace Obrotro.Fenvavel.FenvavelUtilities
{
    /// <summary>
    /// Simple binary exponential retry algorithm. This class is thread-safe. 
    /// </summary>
    public class SimpleBinaryExponentialRetryAlgorithm : IRetryAlgorithm
    {
        private readonly Random m_Random;
        private readonly object m_StateSync;
        private Int32 m_Base;
        private readonly Int32 m_Maximum;
        private readonly Int32 m_StartValueLowerBound;
        private readonly Int32 m_StartValueUpperBound;

        /// <summary>
        /// Create a new SimpleBinaryExponentialRetryAlgorithm. 
        /// The first value returned from NextRetryTimeout will be a random value between startValueLowerBound and startValueUpperBound, inclusive.
        /// </summary>
        /// <param name="startValueLowerBound">Lower bounds of the range values can start at. Must be positive.</param>
        /// <param name="startValueUpperBound">Upper bounds of the range values can start at. Must be greater than or equal to startValueLowerBound.</param>
        /// <param name="maxRetryInterval">The maximum retry interval desired. Must be greater than or equal to startValueUpperBound or negative (negative indicates no maximum desired).</param>
        public SimpleBinaryExponentialRetryAlgorithm(Int32 startValueLowerBound, Int32 startValueUpperBound, Int32 maxRetryInterval)
        {
            if (startValueLowerBound <= 0)
            {
                throw new ArgumentOutOfRangeException("startValueLowerBound", "startValueLowerBound must be positive");
            }
            if (startValueLowerBound > startValueUpperBound)
            {
                throw new ArgumentOutOfRangeException("startValueUpperBound", "startValueUpperBound must be >= startValueLowerBound");
            }
            if (maxRetryInterval >= 0 && startValueUpperBound > maxRetryInterval)
            {
                throw new ArgumentOutOfRangeException("maxRetryInterval", "maxRetryInterval must be >= startValueUpperBound or negative");
            }
            
            // Zero is also treated as no maximum, though the constructor checks already require a
            // positive upper bound.
            m_Maximum = maxRetryInterval <= 0 ? Int32.MaxValue : maxRetryInterval;
            m_StartValueLowerBound = startValueLowerBound;
            m_StartValueUpperBound = startValueUpperBound;
            m_Random = new Random();
            m_StateSync = new object();
            // Reset picks the first delay at random within the start bounds.
            Reset();
        }

        #region IRetryAlgorithm Members
        /// <summary>
        /// The state parameter is ignored. 
        /// Produces a value in the range [startValueLowerBound, maxRetryInterval]
        /// Note this implementation is an integer so the maximum cannot be greater than Int32.MaxValue 
        /// and the values produced will be integral.
        /// startValueLowerBound and startValueUpperBound cannot exceed Int32.MaxValue.
        /// </summary>
        /// <param name="state">Ignored.</param>
        /// <returns>An integral value in the range [startValueLowerBound, maxRetryInterval].</returns>
        public Int32 NextRetryTimeout(object state)
        {
            lock (m_StateSync)
            {
                Int32 value = m_Base;
                // if m_Base * 2 <= m_Maximum, then m_Base = m_Base * 2, otherwise m_Base = maximum
                // Prevents possible multiplication overflow.
                if (Math.BigMul(m_Base, 2) <= m_Maximum)
                {
                    m_Base = m_Base * 2;
                }
                else
                {
                    m_Base = m_Maximum;
                }
                return value;
            }
        }

        public void Reset()
        {
            // Reset also starts the doubling sequence over from a new random start value.
            lock (m_StateSync)
            {
                // m_StartValueLowerBound is always positive, and always less than or equal to m_StartValueUpperBound
                // We can't use m_Random.Next(m_StartValueLowerBound, m_StartValueUpperBound + 1) in every case
                // because m_StartValueUpperBound + 1 will overflow when m_StartValueUpperBound is Int32.MaxValue
                // We specialize for this case by calling m_Random.Next(m_StartValueLowerBound, Int32.MaxValue), which
                // will never return the missing value of Int32.MaxValue.
                m_Base = m_StartValueUpperBound == Int32.MaxValue ? m_Random.Next(m_StartValueLowerBound, Int32.MaxValue) : m_Random.Next(m_StartValueLowerBound, m_StartValueUpperBound + 1);
            }
        }
        #endregion
    }
}
