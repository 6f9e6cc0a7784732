/*
 * Event payload holding a machine SID, a hash key and a sequence of hotfix records. Unlike the
 * event-log payloads, it has no FromEvent factory or VersionInfo.
 */
using System.Collections.Generic;
using Obrotro.Monitor.HotfixInventory;
using Obrotro.Monitor.Pipeline.BaseClasses;

namespace Obrotro.Monitor.Pipeline.Payloads
{
    public class ControllerHotfixInfoPayload : EventPayload
    {
        public string MachineSid { get; set; }
        public string HashKey { get; set; }
        public IEnumerable<IHotfixRecord> Hotfixes { get; set; }
    }
}
