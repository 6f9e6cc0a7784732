namespace Obrotro.Monitor.Pipeline.BaseClasses
{
    using System;

    /// <summary>
    /// Base class for all event payloads carried throughout pipelines.
    /// </summary>
    public abstract class EventPayload
    {
        /// <summary>
        /// Date used to represent a missing date.
        /// </summary>
        public static readonly DateTime NullDate = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public const string ApplicationMonitorData = "ApplicationMonitorData";

        public const string Monitormicroservice = "monitormicroservice";

        /// <summary>
        /// Gets or sets the event time.
        /// </summary>
        public DateTime EventTime { get; set; }
    }
}
