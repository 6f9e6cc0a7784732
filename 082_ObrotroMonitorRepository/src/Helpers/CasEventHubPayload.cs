/*
 * Builds JSON event hub payloads from monitor entities, picking fields from a per-tenant config
 * held in a config store. The constructor reads, once, a map from output field names to entity
 * property paths for one payload type. ToEventHubPayload writes siteId and siteName from the
 * resolved IMonitorFeatureCheck, then resolves each path on the entity by reflection and writes
 * its value under the field name. The list overload wraps such objects in an array with shared
 * site fields and a UTC eventTime.
 */
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.WorkspaceAnalytics.CasConfigClient;
using Obrotro.WorkspaceAnalytics.CasInterfaces;
using Unity;
using Unity.Injection;
using Unity.Resolution;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Transactions;

namespace Obrotro.Monitor.Repository.Helpers
{
    class CasEventHubPayload : Obrotro.Monitor.Repository.Helpers.ICasEventHubPayload
    {
        private IConfigStoreClient configStore;
        private string payloadType;
        /// <summary>
        /// Keys are JSON field names; values are a property name or a dotted path such as
        /// "Machine.Name". Filled once, so later config changes are not seen by this instance.
        /// </summary>
        private Dictionary<string, string> properties;
        private string tenantId;

        /// <summary>
        /// Registers a default feature check only when none is registered, so a host's own
        /// registration is kept and Resolve in ToEventHubPayload has a type to build.
        /// </summary>
        static CasEventHubPayload()
        {
            if (!UnityDependencies.Default.IsRegistered<IMonitorFeatureCheck>())
            {
                UnityDependencies.Default.RegisterType<IMonitorFeatureCheck, MonitorFeatureCheck>();
            }
        }

        /// <summary>
        /// Config is read here, so a failing read throws from the constructor.
        /// </summary>
        public CasEventHubPayload(IConfigStoreClient configStore, string tenantId, string payloadType)
        {
            this.configStore = configStore;
            this.tenantId = tenantId;
            this.payloadType = payloadType;

            // Cas config will already contain proper fields based on type of the payload
            properties = this.configStore.ReadConfig(this.tenantId, this.payloadType).Properties;
        }

        public JObject ToEventHubPayload(EntityBase entity, IVirtualSiteFeatureCheck mtFeatureCheck = null)
        {
            JObject eventHubPayload = new JObject();
            // Site fields go in first, so a config key named siteId or siteName makes JObject.Add
            // throw on the repeated name.
            eventHubPayload.Add("siteId", UnityDependencies.Default.Resolve<IMonitorFeatureCheck>().GetSiteId(mtFeatureCheck).ToString());
            eventHubPayload.Add("siteName", UnityDependencies.Default.Resolve<IMonitorFeatureCheck>().GetSiteName(mtFeatureCheck).ToString());

            foreach (KeyValuePair<string, string> prop in this.properties)
            {
                if (prop.Value.Contains("."))
                {
                    EntityBase repoEntity = entity;
                    var propArray = prop.Value.ToString().Split('.');
                    // Walks every segment but the last: for "Machine.Name" the loop runs once and
                    // sets repoEntity to entity.Machine, then "Name" is read from it below.
                    for (int arrayIndex = 0; arrayIndex < propArray.GetLength(0) - 1; arrayIndex++)
                    {
                        if (!String.IsNullOrEmpty(propArray[arrayIndex]) && repoEntity != null)
                        {
                            repoEntity = (EntityBase)repoEntity.GetType()
                                .GetProperty(propArray[arrayIndex])
                                .GetValue(repoEntity, null);
                        }
                        else
                        {
                            // The walk goes on from the current entity; once repoEntity is null,
                            // each remaining segment also lands here.
                            StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Format of the payload is wrong for payload property: {0} format: {1}", prop.Key, propArray);
                        }
                    }

                    if (!String.IsNullOrEmpty(propArray[propArray.GetLength(0) - 1]) && repoEntity != null)
                    {
                        AddPropertyToPayload(eventHubPayload, repoEntity, new KeyValuePair<string, string>(prop.Key, propArray[propArray.GetLength(0) - 1]));
                    }
                    else if (!String.IsNullOrEmpty(propArray[propArray.GetLength(0) - 1]) && repoEntity == null)
                    {
                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Value for {0} not found, sending {1} as null", prop.Value, prop.Key);
                        // A null link in the path still writes the key, as JSON null.
                        eventHubPayload.Add(prop.Key, null);
                    }
                    else
                    {
                        // A path ending in a dot writes no key.
                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Format of the payload is wrong for payload property: {0} format: {1}", prop.Key, propArray);
                    }
                }
                else
                {
                    AddPropertyToPayload(eventHubPayload, entity, prop);
                }
            }
            return eventHubPayload;
        }

        /// <summary>
        /// Each entity object also carries its own siteId and siteName; an empty list gives an
        /// empty array.
        /// </summary>
        public JObject ToEventHubPayload(IList<EntityBase> entities, MonitorEventObjectType objectType, IVirtualSiteFeatureCheck mtFeatureCheck = null)
        {
            var entityArray = new JArray();
            foreach (EntityBase entity in entities)
            {
                entityArray.Add(this.ToEventHubPayload(entity, mtFeatureCheck));
            }

            JObject eventHubPayload = new JObject();
            eventHubPayload.Add("siteId", UnityDependencies.Default.Resolve<IMonitorFeatureCheck>().GetSiteId(mtFeatureCheck).ToString());
            eventHubPayload.Add("siteName", UnityDependencies.Default.Resolve<IMonitorFeatureCheck>().GetSiteName(mtFeatureCheck).ToString());
            eventHubPayload.Add("eventTime", DateTime.UtcNow.ToString("s", CultureInfo.InvariantCulture));
            // The array is named by the enum value's name.
            eventHubPayload.Add(objectType.ToString(), entityArray);
            return eventHubPayload;
        }

        /// <summary>
        /// Reads one property by name from the entity's runtime type and adds it under prop.Key.
        /// </summary>
        private void AddPropertyToPayload(JObject payload, EntityBase entity, KeyValuePair<string, string> prop)
        {
            var entityProp = entity.GetType().GetProperty(prop.Value);
            if (entityProp != null)
            {
                var val = entityProp.GetValue(entity, null);
                // Unwraps Nullable so DateTime? values get the same date format as DateTime.
                var t = Nullable.GetUnderlyingType(entityProp.PropertyType) ?? entityProp.PropertyType;
                if (t.Equals(typeof(DateTime)) && val != null)
                {
                    if (this.payloadType == MonitorEventPayloadType.VdaLogOnDuration.ToString())
                    {
                        // This payload type keeps milliseconds; the trailing Z is copied as text.
                        payload.Add(prop.Key, ((DateTime)val).ToString("yyyy-MM-dd'T'HH:mm:ss.fffZ", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        payload.Add(prop.Key, ((DateTime)val).ToString("s", CultureInfo.InvariantCulture));
                    }
                }
                else if (val != null)
                {
                    // Other non-null values are converted by Json.NET.
                    payload.Add(prop.Key, JToken.FromObject(val));
                }
                else
                {
                    payload.Add(prop.Key, null);
                }
            }
            else
            {
                // An unknown property name is logged and its key left out.
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Payload property not valid: {0}", prop.Value);
            }
        }
    }
}
