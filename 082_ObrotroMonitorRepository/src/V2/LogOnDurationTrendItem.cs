/*
 * Holds a total logon duration at a date, keyed by Date, with a breakdown by logon step.
 */
using System;
using System.Data.Services.Common;
using System.Collections.ObjectModel;

namespace Obrotro.Monitor.Repository.V2
{
    [DataServiceKey("Date")]
    public class LogOnDurationTrendItem
    {

        public LogOnDurationTrendItem()
        {
            // Date starts at DateTime.MinValue and Breakdown starts null, so the caller must set
            // both.
            this.Date = DateTime.MinValue;
        }

        public Collection<LogOnStepItem> Breakdown
        {
            get;
            set;
        }
      
        public double? Duration
        {
            get;
            set;
        }

        public DateTime Date
        {
            get;
            set;
        }
    }
}
