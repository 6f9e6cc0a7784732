/*
 * Groups logon step items under an int breakdown type, keyed by that type, with an optional logon
 * date. The step list starts null and BreakdownType starts at 0.
 */
using System;
using System.Collections.Generic;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository.V2
{
    [DataServiceKey("BreakdownType")]
    public class LogOnBreakdown
    {
        public LogOnBreakdown()
        {
            this.BreakdownType = 0;
        }

        public IList<LogOnStepItem> LogOnStepItems
        {
            get;
            set;
        }

        public int BreakdownType
        {
            get;
            set;
        }

        public DateTime? LogOnDate
        {
            get;
            set;
        }
    }
}
