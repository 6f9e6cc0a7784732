/*
 * Gives the session count for one time interval, keyed by that interval's DateTime, with a list of
 * long values for its users.
 */
using System;
using System.Collections.Generic;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository
{
	[DataServiceKey("IntervalIdentifier")]
	public class ApplicationInstanceCount
    {
		public DateTime IntervalIdentifier { get; set; }
		public int SessionCount { get; set; }
		public IList<long> Users { get; set; }
    }
}
