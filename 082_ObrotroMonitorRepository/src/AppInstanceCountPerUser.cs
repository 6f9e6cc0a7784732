/*
 * Pairs one user, keyed by the SID string, with that user's count of application instances.
 */
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository
{
	[DataServiceKey("UserSid")]
	public class AppInstanceCountPerUser
    {
		public string UserSid { get; set; }
		public string UserName { get; set; }
		public int AppInstanceCount { get; set; }
    }
}
