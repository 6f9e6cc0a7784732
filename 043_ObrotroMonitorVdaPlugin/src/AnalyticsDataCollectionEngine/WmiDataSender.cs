/*
 * Pushes both property kinds for one push interval through DataCollectionResult, dynamic first and
 * then static. Failures are logged, so a throw in the dynamic push skips the static one for that
 * tick.
 */
using System;

namespace Obrotro.Monitor.VdaPlugin.AnalyticsDataCollectionEngine
{
    public class WmiDataSender : ISender
    {
        public int PushInterval { get; }

        public WmiDataSender(int pushInterval)
        {
            PushInterval = pushInterval;
        }

        public void SendData()
        {
            try
            {
                DataCollectionResult.Instance.PushData(PropertyType.Dynamic, PushInterval);
                DataCollectionResult.Instance.PushData(PropertyType.Static, PushInterval);
            }
            catch (Exception ex)
            {
                PluginLog.TraceErr("SendData Failed with exception : {0}", ex.Message);
            }
        }
    }
}
