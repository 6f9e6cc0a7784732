/*
 * Runs one fixed set of WMI queries for a single collection interval. The constructor builds a
 * SELECT query and a ManagementObjectSearcher for each ConfigData. CollectData, called by
 * WmiDataScheduler on each timer tick, reruns every searcher in parallel and hands each returned
 * ManagementObject to DataCollectionResult.Instance.FetchData.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Timers;

namespace Obrotro.Monitor.VdaPlugin.AnalyticsDataCollectionEngine
{
    public class WmiDataCollector : ICollector
    {
        readonly ParallelOptions options;
        private List<ConfigMap> TimerConfig;
        private int interval;

        // By default one thread will be used.
        private readonly int maxThreads = 1;

        public WmiDataCollector(int interval, List<ConfigData> intervalConfig, int maxThreads)
        {
            // Zero or negative thread counts fall back to one, since MaxDegreeOfParallelism throws
            // on zero.
            if (maxThreads <= 0)
            {
                PluginLog.TraceErr("Using default 1 thread as maximum thread count due to invalid entry.");
                maxThreads = 1;
            }

            options = new ParallelOptions { MaxDegreeOfParallelism = maxThreads };

            this.interval = interval;
            this.maxThreads = maxThreads;
            TimerConfig = new List<ConfigMap>();
            foreach (ConfigData configObj in intervalConfig)
            {
                //query string for searcher
                string wmiQueryString = GetQueryString(configObj);
                var configMap = new ConfigMap
                {
                    classobj = configObj,
                    mgmtsearcher = new ManagementObjectSearcher(configObj.NameSpace, wmiQueryString)
                };
                if (configMap.mgmtsearcher != null)
                    TimerConfig.Add(configMap);
                else
                {
                    PluginLog.TraceErr("null management searcher object found.");
                    throw new Exception(String.Format("Couldn't initialize searcher for searchquery %s", wmiQueryString));
                }
            }
        }

        public void CollectData()
        {
            try
            {
                // Config entries run concurrently up to maxThreads, but the rows of one entry are
                // fetched in order. An exception from any entry ends this tick and is logged here;
                // the next tick starts afresh.
                Parallel.ForEach(TimerConfig, options, configobj =>
                {
                    foreach (var wmiObj in configobj.mgmtsearcher.Get().OfType<ManagementObject>())
                    {
                        DataCollectionResult.Instance.FetchData(configobj.classobj, wmiObj, null);
                    }
                });
            }
            catch (Exception ex)
            {
                PluginLog.TraceErr("CollectData Failed with exception: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Joins property names with commas. For properties Name and State on class Win32_Service,
        /// the result is "SELECT Name,State FROM Win32_Service". Names go in unquoted, exactly as
        /// the config holds them.
        /// </summary>
        private string GetQueryString(ConfigData userObj)
        {
            var queryString = "";
            foreach (Property prop in userObj.Properties)
            {
                queryString = string.IsNullOrEmpty(queryString) ? prop.Name : queryString + "," + prop.Name;
            }

            var wmiquery = "SELECT " + queryString + " FROM " + userObj.ClassName;
            PluginLog.TraceMsg("Query for seracher " + wmiquery);

            //Query to execute
            return "SELECT " + queryString + " FROM " + userObj.ClassName;
        }
    }
}
