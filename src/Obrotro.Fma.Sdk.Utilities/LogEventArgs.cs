using System;
using System.Diagnostics;

namespace Obrotro.Fma.Sdk.Utilities
{
    /// <summary>An event that an event log manager has written.</summary>
    public class LogEventArgs : EventArgs
    {
        public EventLogEntryType EventType { get; set; }

        public long EventId { get; set; }

        public Enum EventIdEnum { get; set; }

        public object[] Args { get; set; }

        public string[] GroupIds { get; set; }

        /// <summary>
        /// The event's ETW descriptor. Typed object: the descriptor type (System.Diagnostics.Eventing) exists in
        /// no Mono assembly, and a property of that type would stop this class from loading there.
        /// </summary>
        public object Descriptor { get; set; }
    }
}
