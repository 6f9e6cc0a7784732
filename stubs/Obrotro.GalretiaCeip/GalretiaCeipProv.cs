// Stand-in for the CEIP (customer experience) telemetry provider, a service these machines lack.
// It keeps the datapoints it is given in memory and sends them nowhere.
using System;
using System.Collections.Generic;

namespace Obrotro.GalretiaCeip
{
    public class GalretiaCeipProv
    {
        public static readonly List<string> DataPoints = new List<string>();

        public void CeipSetStringValue(string component, string sessionKey, string name, string value, CEIP_GROUPING grouping, int clientProductId)
        {
            lock (DataPoints)
            {
                DataPoints.Add(String.Join("|", component, sessionKey, name, value, grouping, clientProductId));
            }
        }
    }
}
