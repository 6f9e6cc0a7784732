namespace Obrotro.Monitor.VdaPlugin
{
    using System.Collections.Generic;

    /// <summary>
    /// One WMI class to collect, as read from the VDA data collection configuration in the registry.
    /// </summary>
    public class ConfigData
    {
        public Operationtype Type { get; set; }

        public int CollectionInterval { get; set; }

        public int PushInterval { get; set; }

        public string NameSpace { get; set; }

        public string ClassName { get; set; }

        public int ClassId { get; set; }

        public List<WMIEventType> EventTypes { get; set; }

        public bool Aggregate { get; set; }

        public List<Property> Properties { get; set; }
    }
}
