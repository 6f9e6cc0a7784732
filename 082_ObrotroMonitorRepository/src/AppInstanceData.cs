/*
 * Describes one run of an application for a user, keyed by ApplicationId rather than by a per-run
 * id.
 */
using System;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository
{
	[DataServiceKey("ApplicationId")]
	public class AppInstanceData
	{
		public Guid ApplicationId { get; set; }
		public string ApplicationName { get; set; }
		public DateTime StartTime { get; set; }
		/// <summary>
		/// EndTime is nullable, so a run with no end recorded reads as null.
		/// </summary>
		public DateTime? EndTime { get; set; }
		public string UserName { get; set; }
	}
}
