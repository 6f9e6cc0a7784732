/*
 * Holds one session's total Duration and its list of step durations, keyed by SessionId.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Monitor.Repository
{
    using System.Data.Services.Common;

    [DataServiceKey("SessionId")]
    public class InteractiveSessionBreakdown
    {
        public InteractiveSessionBreakdown()
        {
            this.SessionId = default(Guid);
            // StepItems starts null, not empty, so readers must check it before iterating.
            this.StepItems = null;
        }

        public Guid SessionId { get; set; }

        public IList<InteractiveSesssionItem> StepItems { get; set; }

        public double? Duration { get; set; }
    }
}
