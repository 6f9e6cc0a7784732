using System;
using System.Diagnostics;
using System.Globalization;

namespace Obrotro.Fma.Sdk.EventLog
{
    /*!
    \class Obrotro.Fma.Sdk.EventLog.TimeBasedSuppressConfig TimeBasedSuppressConfig.cs "Sdk/Event/TimeBasedSuppressConfig.cs"
    \brief Configuration class for the time based event suppression type
    This class holds the settings used to suppress events based on temporal characteristics.

    For each event using this configuration, the occurrences of the event are counted within a time window
    and compared to a threshold value. If the event has occurred the threshold number of times or more
    within the time window, the event is suppressed. If the event has been
    quiet for longer than the quiet duration, the suppression is removed.

    <p>For example, consider the following configuration object instantiated as follows:</p>

    TimeBasedSuppressConfig config = new TimeBasedSuppressConfig(5, new TimeSpan(0,0,10), new TimeSpan(0,1,0));

    <p> That is, the SuppressThresholdCount is 5, ThresholdWindowDuration is 10 sec, and the Quiet Duration is 1 minute. With these values, for a given event associated with this instance,
    if the event occurs 5 times in any 10 second interval, the suppression will be applied.
    If that event is not seen for 1 minute, the suppression will be removed.</p>
    */

    public class TimeBasedSuppressConfig
    {
        // SuppressThresholdCount is a time-sensitive counter of how many times
        // an event has to occur within a time window for that event to be suppressed.
        private int m_suppressThresholdCount;

        // ThresholdWindowDuration is the duration of the time window which
        // we use to count the occurrences of the event.
        private TimeSpan m_thresholdWindowDuration;

        // UnsuppressQuietDuration is the time duration, after
        // which suppression is removed if there are no
        // occurrence of the event.
        private TimeSpan m_removeSuppressQuietDuration;

        /// <summary>
        /// RemoveSuppressQuietDuration
        /// After this amount of time, the suppressed event will be logged again. However, if within this period again
        /// SuppressThresholdCount events get logged, the events will again be suppressed. 
        /// 
        /// Example: If for some reason a particular event gets repeatedly logged at a high frequency, then 
        /// SuppressThresholdCount number of events with be recorded before the event suppression helps reduce the logging load.
        /// After the suppression take places, if the event isn't seen for some time equals or exceed that of this Property,
        /// the event gets unsupressed.
        /// If this event then re-occurs at a high frequency, it will again get suppressed.
        /// </summary>
        /// <value>
        /// RemoveSuppressQuietDuration
        /// </value>



        public TimeSpan RemoveSuppressQuietDuration
        {
            // No validation on any setter; the object only carries values for whoever applies the
            // suppression.
            get { return m_removeSuppressQuietDuration; }
            set { m_removeSuppressQuietDuration = value; }
        }

        public int SuppressThresholdCount
        {
            get { return m_suppressThresholdCount; }
            set { m_suppressThresholdCount = value; }
        }

        public TimeSpan ThresholdWindowDuration
        {
            get { return m_thresholdWindowDuration; }
            set { m_thresholdWindowDuration = value; }
        }

        /// <summary>
        /// Constructor for the TimeBasedSuppressConfig class.
        /// </summary>
        /// <param name="thresholdCount"> How many times an event have to occur within a time window for the event suppression to be applied.</param>
        /// <param name="thresholdWindow"> The duration of the time window which is used to count the occurrences of the event.</param>
        /// <param name="quietDuration"> The time duration, after which suppression is removed if there is no occurrence of the event.</param> 
        public TimeBasedSuppressConfig(int thresholdCount,
                                            TimeSpan thresholdWindow,
                                            TimeSpan quietDuration)
        {
            // Values are stored as given; zero or negative counts and durations are not rejected
            // here.
            m_suppressThresholdCount = thresholdCount;
            m_thresholdWindowDuration = thresholdWindow;
            m_removeSuppressQuietDuration = quietDuration;
        }

        public override String ToString()
        {
            // The third label reads UnsuppressQuietDuration to match the registry value name used
            // for the quiet duration.
            return string.Format(CultureInfo.InvariantCulture,
                "SuppressThresholdCount:'{0}', ThresholdWindowDuration:'{1}', UnsuppressQuietDuration:'{2}'",
                m_suppressThresholdCount, m_thresholdWindowDuration, m_removeSuppressQuietDuration);

        }
    }
}
