/*
 * Wraps a list of hotfix inventory records as a VdaEventPayload subtype, so it serializes through
 * the base type.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Obrotro.Monitor.HotfixInventory;
using Obrotro.Monitor.Pipeline.BaseClasses;

namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
    public class VdaHotfixData : VdaEventPayload
    {
        public List<HotfixRecord> HotfixData
        {
            get;
            set;
        }
    }
}
