/*
 * Carries one round-trip measurement: the frame timings and latency, each nullable when absent,
 * and the input and output bandwidth available and used.
 */
namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
    public class SemsRoundtripEventArgs : SemsMetricEventArgs
    {
        public int? FrameFirstDrawDuration { get; set; }

        public int? FrameCutDuration { get; set; }

        public int? FrameSendDuration { get; set; }

        public int? FrameEuemTriggerDuration { get; set; }

        public int? FrameWdTriggerDuration { get; set; }

        public int? NetworkLatencyInMS { get; set; }

        public int? RoundtripTimeInMS { get; set; }

        /// <summary>
        /// The bandwidth figures are not nullable; unlike the timings, they always carry a number.
        /// </summary>
        public uint InputBandwidthAvailable { get; set; }

        public uint InputBandwidthUsed { get; set; }

        public uint OutputBandwidthAvailable { get; set; }

        public uint OutputBandwidthUsed { get; set; }
    }
}
