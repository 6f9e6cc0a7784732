/*
 * Carries analytics results as public fields, which XmlSerializer writes as elements just as it
 * does properties.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
    public class VdaAnalyticsData : VdaEventPayload
    {
        public string M;
        public List<object> PushIntervalResult;
        public string V;
    }
}
