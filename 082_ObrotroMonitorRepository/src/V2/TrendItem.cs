/*
 * Holds a nullable value at a date, keyed by Date, with an optional breakdown by logon step.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository.V2
{
    [DataServiceKey("Date")]
    public class TrendItem
    {
        public TrendItem()
        {
            this.Value = null;
        }

        /// <summary>
        /// The int value widens to double, so (date, 5) stores 5.0. The default constructor leaves
        /// Value null and Date at DateTime.MinValue.
        /// </summary>
        public TrendItem(DateTime date, int value)
        {
            this.Date = date;
            this.Value = value;
        }

        public DateTime Date
        {
            get;
            set;
        }

        public double? Value
        {
            get;
            set;
        }
    

        public Collection<LogOnStepItem> Breakdown { get; set; }
    }
}
