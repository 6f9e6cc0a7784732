/*
 * Pairs one desktop group, keyed by its Guid, with a count of the application instances in it.
 */
using System;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository
{
	[DataServiceKey("DesktopGroupId")]
	public class AppInstanceCountPerDesktopGroup
    {
		public Guid DesktopGroupId { get; set; }
		public string DesktopGroupName { get; set; }
		public int AppInstanceCount { get; set; }
    }
}
