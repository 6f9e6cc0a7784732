/*
 * Holds two pieces of JSON logic. A static ResolveKeys turns one ClassInstanceQueryResult into a
 * compact JObject. A Json.NET contract resolver can, for each declaring type, rename or hide
 * members while Json.NET builds its serialization contract. Renames are registered through
 * RenameProperty before the resolver is used, and CreateProperty applies them by looking up the
 * declaring type and the JSON name.
 */
using System;
using System.Collections.Generic;
using Obrotro.Monitor.VdaPlugin;
using Obrotro.Monitor.VdaPlugin.VdaCommands;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Obrotro.Monitor.VdaPlugin.AnalyticsDataCollectionEngine
{
    public class PropertyRenameContractResolver : DefaultContractResolver
    {
        readonly Dictionary<Type, Dictionary<string, string>> _renames;
        readonly Dictionary<Type, Dictionary<string, string>> _ignores;

        /// <summary>
        /// Builds {ClassId: [{Id: Val}, ...], "T": T}. For example, ClassId 7 with properties 1 =
        /// 42 and 2 = null gives {"7":[{"1":42},{"2":null}],"T":...}. A null input is logged and
        /// yields an empty object.
        /// </summary>
        public static JObject ResolveKeys(ClassInstanceQueryResult obj)
        {
            JObject jObject = new JObject();
            if (obj != null)
            {
                var jArray = new JArray();
                foreach (var p in obj.Properties)
                {
                    var jsonPropObj = new JObject();
                    // Null values bypass JToken.FromObject and are stored as a JSON null.
                    if (p.Val != null)
                        jsonPropObj.Add(p.Id.ToString(), JToken.FromObject(p.Val));
                    else
                        jsonPropObj.Add(p.Id.ToString(), null);
                    jArray.Add(jsonPropObj);
                }
                jObject.Add(obj.ClassId.ToString(), jArray);
                jObject.Add("T", obj.T);
            }
            else
            {
                PluginLog.TraceErr("Could not resolve keys of null result object ");
            }
            return jObject;
        }

        public PropertyRenameContractResolver()
        {
            _renames = new Dictionary<Type, Dictionary<string, string>>();
            _ignores = new Dictionary<Type, Dictionary<string, string>>();
        }

        public void RenameProperty(Type type, string propertyName, string newJsonPropertyName)
        {
            if (!_renames.ContainsKey(type))
            {
                _renames[type] = new Dictionary<string, string>();
            }

            // A later call for the same type and name overwrites the earlier target name.
            _renames[type][propertyName] = newJsonPropertyName;
        }

        private bool IsIgnored(Type type, string jsonPropertyName)
        {
            return _ignores.ContainsKey(type) && _ignores[type].ContainsKey(jsonPropertyName);
        }

        /// <summary>
        /// Lookups use the name Json.NET has already resolved, including any JsonProperty
        /// attribute, and the member's declaring type. A rule must therefore be registered for the
        /// type that declares the member, not for a subtype that inherits it.
        /// </summary>
        protected override JsonProperty CreateProperty(System.Reflection.MemberInfo member, MemberSerialization memberSerialization)
        {
            var prop = base.CreateProperty(member, memberSerialization);

            if (this.IsIgnored(prop.DeclaringType, prop.PropertyName))
            {
                prop.ShouldSerialize = i => false;
                prop.Ignored = true;
            }

            if (this.IsRenamed(prop.DeclaringType, prop.PropertyName, out string newJsonPropertyName))
                prop.PropertyName = newJsonPropertyName;

            return prop;
        }

        private bool IsRenamed(Type type, string jsonPropertyName, out string newJsonPropertyName)
        {
            if (!_renames.TryGetValue(type, out var renames) || !renames.TryGetValue(jsonPropertyName, out newJsonPropertyName))
            {
                newJsonPropertyName = null;
                return false;
            }

            return true;
        }
    }
}
