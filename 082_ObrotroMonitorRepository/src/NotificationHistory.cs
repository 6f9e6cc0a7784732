/*
 * One past notification entry keyed by Id: date, state as a plain int, category and threshold.
 */
using System;
using System.Data.Services.Common;
using Obrotro.Monitor.Model.Enums;

namespace Obrotro.Monitor.Repository
{
	[DataServiceKey("Id")]
    public class NotificationHistory
	{
		public Guid Id { get; set; }
		public DateTime Date { get; set; }
		public int NotificationState { get; set; }
		public string Category { get; set; }
		public string Threshold { get; set; }
	}
}
