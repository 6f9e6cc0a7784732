namespace Obrotro.Monitor.VdaPlugin.AnalyticsDataCollectionEngine
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The values collected from one instance of a configured WMI class at one time.
    /// </summary>
    public class ClassInstanceQueryResult
    {
        public DateTime T { get; set; }

        public int ClassId { get; set; }

        public string PrimaryKey { get; set; }

        public List<ClassProperty> Properties { get; set; }
    }
}
