/*
 * Pairs one application, keyed by its Guid, with a count of its application instances.
 */
using System;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository
{
	[DataServiceKey("ApplicationId")]
	public class AppInstanceCountPerApplication
    {
		public Guid ApplicationId { get; set; }
		public string ApplicationName { get; set; }
		public int ApplicationInstanceCount { get; set; }
    }
}
