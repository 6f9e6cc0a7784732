/*
 * Reads string settings from the ServiceConfigurations table and keeps them in a process-wide
 * MemoryCache for 30 minutes. A value that is absent is not cached, so each lookup for it queries
 * the database again.
 */
using System;
using System.Runtime.Caching;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Model;

namespace Obrotro.Monitor.Repository.Helpers
{
    public class DatabaseCloudConfigurationFetcher : ICloudConfigurationFetcher
    {        
        /// <summary>
        /// The cache is static and keyed only by the enum name. Every instance, whatever its
        /// VirtualSiteContext, shares the same entries.
        /// </summary>
        static private MemoryCache _databaseConfigCache = new MemoryCache("CloudConfigurationCache");
        private static readonly object lockObject = new object();        

        public MonitorVirtualSiteContextBase VirtualSiteContext { get; set; }

        public string GetStringValue(ServiceConfigurationType key, string defaultValue)
        {
            string objectKey = key.ToString();
            string value = null;

            // The whole check, query and insert runs under one lock, so concurrent callers wait
            // and the database is hit once per key per expiry.
            lock (lockObject)
            {
                if (_databaseConfigCache.Contains(objectKey))
                {
                    return _databaseConfigCache.Get(objectKey).ToString();
                }

                value = QueryDataBase(objectKey);

                // A row whose Value is null also lands here and returns defaultValue.
                if (value == null)
                {
                    return defaultValue;
                }

                // The expiry is absolute: a value cached at 10:00 UTC is reloaded on the first
                // lookup after 10:30.
                _databaseConfigCache.Add(objectKey, value, new DateTimeOffset(DateTime.UtcNow).AddMinutes(30));                
            }

            return value;
        }

        /// <summary>
        /// Query the database
        /// </summary>
        /// <param name="key">Key name</param>
        /// <returns>Value</returns>
        private string QueryDataBase(string key)
        {
            string result = null;

            using (var context = DatabaseContext.DatabaseContextCreator(VirtualSiteContext))
            {
                // Find looks up the row by its primary key, the enum name.
                ServiceConfiguration config = context.ServiceConfigurations.Find(key);
                if (config == null)
                {
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("The configuration is not present " + key);
                    return null;
                }

                result = config.Value;
            }

            return result;
        }
    }
}
