/*
 * Defines a per-session auto-reconnect record and a container payload holding a list of them. Both
 * are registered with XmlInclude on VdaEventPayload, so either can be serialized through the base
 * type.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
    public class VdaEuemSessionAutoReconnect : VdaSessionPayload
    {
        public uint AutoReconnectCount
        {
            get;
            set;
        }
        public uint AutoReconnectType
        {
            get;
            set;
        }

        public string TimeStamp
        {
            get;
            set;
        }
    }
    public class VdaEuemAutoReconnectsContainer : VdaEventPayload
    {
        public List<VdaEuemSessionAutoReconnect> sessionAutoReconnects
        {
            get;
            set;
        }
    }
}
