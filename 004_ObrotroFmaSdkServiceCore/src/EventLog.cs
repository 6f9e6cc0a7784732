/*
 * Registers nothing of its own: it derives from Events and exposes that one implementation under
 * three IEventLog interfaces, passing every constructor argument to the base.
 */
using Obrotro.Fma.Sdk.Registry;
using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets;

namespace Obrotro.Fma.Sdk.ServiceCore
{
  public sealed class EventLog : Events, IEventLog, CommonCmdlets.IEventLog, KeySharing.IEventLog
  {
    public EventLog(
            Sdk.EventLog.IEventLogManager eventLogManager,
            IRegistryAccess registryAccess,
            string registryKey)
            : base(eventLogManager, registryAccess, registryKey)
    {
    }
  }
}
