/*
 * Describes application launch failures as an XML-serializable payload. One
 * ApplicationLaunchFailureData holds a list of FailureData entries, each tagged with an EventType
 * and the session key it belongs to.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
    public class ApplicationLaunchFailureData : VdaEventPayload
    {
        public ApplicationLaunchFailureData()
            : base()
        {
        }

        public List<FailureData> FailuresData { get; set; }
    }

    public class FailureData
    {
        public string FaultingApplicationName { get; set; }

        public string FaultingApplicationPath { get; set; }

        public DateTime EventLoggedTime { get; set; }

        public EventType FailureType { get; set; }

        public string Version { get; set; }

        public string EventDescription { get; set; }

        public Guid SessionKey { get; set; }

        public string BrowserNames { get; set; }
    }

    public enum EventType
    {
        /// <summary>
        /// Numbering starts at 1, so Error is 2, and a default EventType holds 0, which matches
        /// neither member.
        /// </summary>
        Fault = 1,
        Error
    }
}
