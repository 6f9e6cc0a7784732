/*
 * Reads data-collection configuration from the HKLM registry, under either the policy path or the
 * automation path chosen by the isAutomation flag. The constructor registers default registry and
 * WMI implementations in the Default Unity container when none exist, and each method resolves
 * them when it runs. GetVdaDataCollectionParameter reads global limits, including a config count
 * that GetVdaConfigDataDictionary can take to cap how many subkeys under Config it reads. Each
 * subkey becomes a ConfigData through GetVdaConfigDatafromRegistry, which checks every value with
 * VdaConfigValidatorUtils and checks each property against the live WMI class through
 * GetPropertiesList and ParseAndValidateProperty. A class id list shared across one dictionary
 * read rejects duplicate class ids, and a property id list scoped to one class rejects duplicate
 * property ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Obrotro.Monitor.Common;
using Unity;
using static Obrotro.Monitor.VdaPlugin.Constants;

namespace Obrotro.Monitor.VdaPlugin
{
    /// <summary>
    /// Gathers data collection configurations from registry
    /// </summary>
    public class VdaConfigParserUtils
    {
        /// <summary>
        /// Constructor for VdaConfigParserUtils
        /// </summary>
        public VdaConfigParserUtils()
        {
            // A mapping is added only when none exists, so an existing registration is kept rather
            // than replaced.
            if (!UnityDependencies.Default.IsRegistered<IWinRegKeyHKLM>())
            {
                UnityDependencies.Default.RegisterType<IWinRegKeyHKLM, WinRegKeyHKLM>();
            }
            // Same rule for the WMI wrapper that GetPropertiesList resolves from the Default
            // container.
            if (!UnityDependencies.Default.IsRegistered<IWindowManagementObject>())
            {
                UnityDependencies.Default.RegisterType<IWindowManagementObject, WindowManagementObject>();
            }
        }

        /// <summary>
        /// get Configuration Version present in Registry
        /// </summary>
        /// <returns>configuration version as string</returns>
        public string GetConfigVersion(bool isAutomation)
        {
            // The version value sits in a subkey named after the value itself, so the key path
            // ends in ConfigVersion and the value name read below is also ConfigVersion.
            string configVersionPath = isAutomation ? AUTOMATION_VDA_CONFIG_VERSION_REGISTRY_PATH : VDA_CONFIG_VERSION_REGISTRY_PATH;
            IWinRegKeyHKLM HKLMKey = null;

            IWinRegKeyHKLM win = UnityDependencies.Current.Resolve<IWinRegKeyHKLM>();
            try
            {
                PluginLog.TraceMsg("Config Version Registry path " + configVersionPath);
                HKLMKey = win.OpenSubKey(configVersionPath, false);
                // Execution continues after this log; with a null key the GetValue call below
                // throws, and the catch returns null.
                if (HKLMKey == null)
                {
                    PluginLog.TraceErr("Cannot find config file version at {0}", configVersionPath);
                }
                var configFileVersion = HKLMKey.GetValue(CONFIG_VERSION).ToString();

                PluginLog.TraceMsg("File Version  : {0}", configFileVersion);

                return configFileVersion;
            }
            catch (Exception e)
            {
                PluginLog.TraceErr("Failed to extract Config File Version " + e.Message);
                // Callers get null on any failure, not an empty string.
                return null;
            }
        }

        /// <summary>
        /// get Vda DataCollection parameter from registry
        /// </summary>
        /// <param name="maxThread">Max thread to process configurations</param>
        /// <param name="configDataSize">config data size</param>
        /// <param name="payloadChunkSizeKB">payload chunk size in KB</param>
        /// <param name="staticDataBatchSize">batch size for static data</param>
        public void GetVdaDataCollectionParameter(out int maxThread,
                                                    out int configDataSize,
                                                    out int payloadChunkSizeKB,
                                                    out int staticDataBatchSize,
                                                    bool isAutomation)
        {
            IWinRegKeyHKLM win = UnityDependencies.Current.Resolve<IWinRegKeyHKLM>();
            string configDataCollectionPath = isAutomation ? AUTOMATION_VDA_DATA_COLLECTION_REGISTRY_PATH : VDA_DATA_COLLECTION_REGISTRY_PATH;
            IWinRegKeyHKLM configKey = null;
            try
            {
                configKey = win.OpenSubKey(configDataCollectionPath, false);
                // A missing key yields one thread and zeros, the same values the catch sets. With
                // a zero config count, GetVdaConfigDataDictionary breaks at the first subkey and
                // returns an empty dictionary.
                if (configKey == null)
                {
                    maxThread = 1;
                    configDataSize = 0;
                    payloadChunkSizeKB = 0;
                    staticDataBatchSize = 0;
                    PluginLog.TraceErr("GetMaxthreadAndConfigDataSize : failed to open Config Data Path key {0}", configDataCollectionPath);
                    return;
                }
                // If GetValue yields null, Convert.ToInt32 returns 0 rather than throwing. A value
                // that is not numeric throws, and the catch resets all four outputs, even ones
                // already read.
                maxThread = Convert.ToInt32(configKey.GetValue(MAX_THREADS));
                configDataSize = Convert.ToInt32(configKey.GetValue(CONFIG_DATA_SIZE));
                payloadChunkSizeKB = Convert.ToInt32(configKey.GetValue(PAYLOAD_CHUNK_SIZE_KB));
                staticDataBatchSize = Convert.ToInt32(configKey.GetValue(STATIC_DATA_BATCH_SIZE));
            }
            catch (Exception e)
            {
                PluginLog.TraceErr("GetMaxthreadAndConfigDataSize exception : {0}", e.Message);
                maxThread = 1;
                configDataSize = 0;
                payloadChunkSizeKB = 0;
                staticDataBatchSize = 0;
            }
            finally
            {
                // Runs on every path, including the early return, so the opened key is always
                // released.
                configKey?.Dispose();
            }
        }

        /// <summary>
        /// gets VDA configuration data from registry
        /// </summary>
        /// <param name="configDataSize">configuration data size, count of data collection to be done</param>
        /// <returns>dictionary of data collection config</returns>
        public Dictionary<int, ConfigData> GetVdaConfigDataDictionary(int configDataSize, bool isAutomation)
        {
            Dictionary<int, ConfigData> vdaConfigDataDictionary = new Dictionary<int, ConfigData>();
            // The automation flag switches to a parallel registry tree with the same layout.
            string vdaConfigRegistryPath = isAutomation ? AUTOMATION_VDA_CONFIG_REGISTRY_PATH : VDA_CONFIG_REGISTRY_PATH;
            IWinRegKeyHKLM win = UnityDependencies.Current.Resolve<IWinRegKeyHKLM>();
            IWinRegKeyHKLM configRootKey = null;
            IWinRegKeyHKLM configKey = null;
            try
            {
                // A missing root key returns an empty dictionary, while the catch returns null, so
                // callers can tell no configuration apart from a read failure.
                configRootKey = win.OpenSubKey(vdaConfigRegistryPath, false);
                if (configRootKey == null)
                {
                    PluginLog.TraceErr("GetVdaConfigDataDictionary : failed to open Config Path key {0}", vdaConfigRegistryPath);
                    return vdaConfigDataDictionary;
                }

                // Kept across all subkeys, so ValidateAndGetClassId drops any subkey whose class
                // id an earlier subkey already used; the first one wins. This also keeps the
                // dictionary Add below from meeting a duplicate key.
                List<int> classIdList = new List<int>();
                //Get all sub-key from Config
                foreach (string keyName in configRootKey.GetSubKeyNames())
                {
                    string configName = vdaConfigRegistryPath + "\\" + keyName.ToString();

                    // The count limits subkeys visited, not configs accepted. Example: count 3 and
                    // subkeys A, B, C, D with B invalid gives A and C, and D is never read. A
                    // subkey that fails to open hits continue before the decrement, so it does not
                    // use up the count.
                    if (configDataSize > 0)
                    {
                        ConfigData configData = null;
                        configKey = win.OpenSubKey(configName, false);
                        if (configKey == null)
                        {
                            PluginLog.TraceErr("GetVdaConfigDataDictionary : failed to open Config path key {0}", configName);
                            continue;

                        }
                        // Returns null when any value fails validation; such subkeys are skipped
                        // but still counted.
                        configData = GetVdaConfigDatafromRegistry(configKey, classIdList);
                        if (configData != null)
                        {
                            vdaConfigDataDictionary.Add(configData.ClassId, configData);
                        }
                        configKey?.Dispose();
                        configDataSize--;
                    }
                    else
                    {
                        break;
                    }
                }

                return vdaConfigDataDictionary;
            }
            catch (Exception e)
            {
                PluginLog.TraceErr("GetVdaConfigDataDictionary exception : {0}", e.Message);
                // Any exception, for example from enumerating subkeys, discards the partial
                // dictionary and returns null.
                return null;
            }
            finally
            {
                // Also releases a subkey opened in an iteration that threw before its own dispose.
                configKey?.Dispose();
                configRootKey?.Dispose();
            }
        }

        /// <summary>
        /// get Vda config data from registry
        /// </summary>
        /// <param name="key">vda registry key</param>
        /// <param name="classIdList">list of classIds for validation</param>
        /// <returns>VdaConfigData object</returns>
        private ConfigData GetVdaConfigDatafromRegistry(IWinRegKeyHKLM key, List<int> classIdList)
        {
            ConfigData vdaConfigData = null;
            // Declared outside the try because the WMI lookup after it needs nameSpace, className
            // and strProperties. collectInterval stays 0 for event configs, and eventTypes stays
            // empty for timer configs.
            Operationtype operationtype;
            List<WMIEventType> eventTypes = new List<WMIEventType>();
            string className, nameSpace;
            string[] strProperties;

            int collectInterval = 0,
                pushInterval = 0,
                classId = 0;

            bool aggregate = false;
            List<Property> properties = new List<Property>();

            try
            {
                // Checks run in a fixed order and return null at the first failure. Only 0 and 1
                // are accepted as operation types.
                if (!VdaConfigValidatorUtils.ValidateAndGetOperationType(Convert.ToInt32(key.GetValue(OPERATION_TYPE)), out operationtype))
                {
                    PluginLog.TraceErr("GetVdaConfigDatafromRegistry Operation Type value is incorrect");
                    return null;
                }

                if (!VdaConfigValidatorUtils.ValidateAndGetNameSpace(key.GetValue(NAMESPACE).ToString(), out nameSpace))
                {
                    PluginLog.TraceErr("GetVdaConfigDatafromRegistry NameSpace value is empty");
                    return null;
                }

                if (!VdaConfigValidatorUtils.ValidateAndGetClassName(key.GetValue(CLASS_NAME).ToString(), out className))
                {
                    PluginLog.TraceErr("GetVdaConfigDatafromRegistry ClassName value is empty");
                    return null;
                }

                // The id is added to the shared list before later checks run. If this subkey then
                // fails, its id stays reserved, and a later subkey with the same id is also
                // rejected.
                if (!VdaConfigValidatorUtils.ValidateAndGetClassId(Convert.ToInt32(key.GetValue(CLASS_ID)), classIdList, out classId))
                {
                    PluginLog.TraceErr("GetVdaConfigDatafromRegistry ClassID value is incorrect");
                    return null;
                }

                // Timer configs need a CollectionInterval above 0 and ignore EventType. Other
                // configs parse EventType as comma-separated integers and keep only those defined
                // in WMIEventType. An event config with none left is rejected.
                if (operationtype == Operationtype.Timer)
                {
                    if (!VdaConfigValidatorUtils.ValidateAndGetCollectionInterval(Convert.ToInt32(key.GetValue(COLLECTION_INTERVAL)), out collectInterval, operationtype))
                    {
                        PluginLog.TraceErr("GetVdaConfigDatafromRegistry CollectInterval value is incorrect");
                        return null;
                    }
                }
                else if (!VdaConfigValidatorUtils.ValidateAndGetEventType(key.GetValue(EVENT_TYPE).ToString(), operationtype, ref eventTypes))
                {
                    PluginLog.TraceErr("GetVdaConfigDatafromRegistry Event Type value is incorrect");
                    return null;
                }

                // Only 0 or 1 is accepted, mapped to false or true.
                if (!VdaConfigValidatorUtils.ValidateAndGetAggregateType(Convert.ToInt32(key.GetValue(AGGREGATE)), out aggregate))
                {
                    PluginLog.TraceErr("GetVdaConfigDatafromRegistry Aggregate value is incorrect");
                    return null;
                }

                // The value must be a string array, and any other type throws the
                // InvalidCastException caught below. An empty array is rejected.
                if (!VdaConfigValidatorUtils.ValidateAndGetPropertyArray((string[])key.GetValue(PROPERTIES), out strProperties))
                {
                    PluginLog.TraceErr("GetVdaConfigDatafromRegistry Propertries array is empty");
                    return null;
                }

                // Must be at least MIN_PUSH_INTERVAL (300); for example, 299 is rejected and 300
                // is accepted.
                if (!VdaConfigValidatorUtils.ValidateAndGetPushInterval(Convert.ToInt32(key.GetValue(PUSH_INTERVAL)), out pushInterval))
                {
                    PluginLog.TraceErr("GetVdaConfigDatafromRegistry PushInterval value is incorrect");
                    return null;
                }

                PluginLog.TraceMsg("GetVdaConfigDatafromRegistry vda config data {0} | {1} | {2} | {3} | {4} | {5} | {6} | {7} | {8} ",
                                        operationtype, eventTypes, nameSpace, className, classId, collectInterval, pushInterval, aggregate, strProperties);
            }
            catch (InvalidCastException)
            {
                PluginLog.TraceErr("GetVdaConfigDatafromRegistry to falied cast vda config data");
                return null;
            }
            catch (Exception e)
            {
                PluginLog.TraceErr("GetVdaConfigDatafromRegistry exception : {0}", e);
                return null;
            }

            // Runs outside the try. GetPropertiesList catches its own errors and returns whatever
            // it gathered, possibly an empty list.
            properties = GetPropertiesList(strProperties, nameSpace, className);
            // An empty list leaves vdaConfigData null, so the config is dropped. A non-empty list
            // must still contain at least one Key property.
            if (properties.Count > 0)
            {
                if (!properties.Any(prop => prop.Type == PropertyType.Key))
                {
                    PluginLog.TraceErr("GetVdaConfigDatafromRegistry : Atleast one key property has to be defined");
                    return null;
                }
                vdaConfigData = new ConfigData()
                {
                    Type = operationtype,
                    CollectionInterval = collectInterval,
                    PushInterval = pushInterval,
                    NameSpace = nameSpace,
                    ClassName = className,
                    ClassId = classId,
                    EventTypes = eventTypes,
                    Aggregate = aggregate,
                    Properties = properties
                };
            }

            return vdaConfigData;
        }

        /// <summary>
        /// Get properties of the WMI class under the given namespace
        /// </summary>
        /// <param name="strProperties">properties string array from registry</param>
        /// <param name="nameSpace">name space of class</param>
        /// <param name="className">class name</param>
        /// <returns>list of valid properties</returns>
        private List<Property> GetPropertiesList(string[] strProperties, string nameSpace, string className)
        {
            List<Property> properties = new List<Property>();
            try
            {
                // The using block disposes the management class even when parsing fails. A bad
                // namespace or class name surfaces as the ManagementException caught below and
                // gives an empty list.
                using (IWindowManagementObject managementClass = UnityDependencies.Default.Resolve<IWindowManagementObject>().GetManagementClass(nameSpace, className))
                {
                    List<String> propertyDataCollection = managementClass.GetProperties();
                    // Scoped to one class, so a property id may repeat across classes but not
                    // within one.
                    List<int> propertyIdList = new List<int>();
                    foreach (string propName in strProperties)
                    {
                        // Each entry is validated on its own; one bad entry is logged and dropped
                        // while the rest are kept.
                        Property property = ParseAndValidateProperty(propName, propertyDataCollection, propertyIdList);
                        if (property != null)
                        {
                            properties.Add(property);
                        }
                        else
                        {
                            PluginLog.TraceErr("GetPropertiesList property does not exist : {0}.", propName);
                        }
                    }
                }
            }
            catch (ManagementException e)
            {
                // An exception partway through keeps the properties already added, since the list
                // is returned after the catch.
                PluginLog.TraceErr("GetPropertiesList namespace or classname is incorrect. exception: {0}", e.Message);
            }
            catch (Exception e)
            {
                PluginLog.TraceErr("GetPropertiesList exception: {0}", e.Message);
            }
            return properties;
        }

        /// <summary>
        /// parses the Property string and checks whether it exists as property under the class
        /// </summary>
        /// <param name="prop">Property String</param>
        /// <param name="propertyDataCollection">list of properties present under given class</param>
        /// <param name="propertyIdList">list of property Ids</param>
        /// <returns>validated property</returns>
        private Property ParseAndValidateProperty(string prop, List<string> propertyDataCollection, List<int> propertyIdList)
        {
            Property property = null;
            // Defaults apply to fields not parsed: aggregateType stays None unless the property is
            // Dynamic.
            PropertyDataType dataType = PropertyDataType.String;
            string name = "";
            int id = 0;
            AggregateType aggregateType = AggregateType.None;
            PropertyType type = PropertyType.Static;
            // Expected form is dataType:name:id:type:aggregate. Exactly five fields are needed
            // even when the last one is unused: "a:b:c:d" gives four and is rejected, while
            // "a:b:c:d:" gives five with an empty last field.
            string[] propertyString = prop.Split(':');

            try
            {
                if (propertyString.Length == 5)
                {
                    if (propertyString[0].Length < 1 || !VdaConfigValidatorUtils.ValidateAndGetPropertyDataType(propertyString[0], out dataType))
                    {
                        PluginLog.TraceErr("ParseProperty property DataType is incorrect");
                        return null;
                    }
                    // Matched case-insensitively against the WMI class property names, but the
                    // registry spelling is kept as the name.
                    if (propertyString[1].Length < 1 || !VdaConfigValidatorUtils.ValidateAndGetPropertyName(propertyString[1], propertyDataCollection, out name))
                    {
                        PluginLog.TraceErr("ParseProperty property Name is incorrect");
                        return null;
                    }
                    // The id is reserved in propertyIdList here. If a later field fails, the id
                    // stays taken, and another entry in the same class with that id is rejected.
                    if (propertyString[2].Length < 1 || !VdaConfigValidatorUtils.ValidateAndGetPropertyId(propertyString[2], propertyIdList, out id))
                    {
                        PluginLog.TraceErr("ParseProperty property Id is incorrect");
                        return null;
                    }
                    if (propertyString[3].Length < 1 || !VdaConfigValidatorUtils.ValidateAndGetPropertyType(propertyString[3], out type))
                    {
                        PluginLog.TraceErr("ParseProperty Property Type is incorrect");
                        return null;
                    }
                    // Only Dynamic properties read the aggregate field; Static and Key properties
                    // keep None.
                    if (type == PropertyType.Dynamic)
                    {
                        if (propertyString[4].Length < 1 || !VdaConfigValidatorUtils.ValidateAndGetAggregateType(propertyString[4], out aggregateType))
                        {
                            PluginLog.TraceErr("ParseProperty Aggregate Type is incorrect");
                            return null;
                        }
                    }

                    // A Key property must have aggregate None. A non-integer data type may not use
                    // Average, Maximum, Minimum or Sum; other aggregate values pass.
                    if (VdaConfigValidatorUtils.ValidatePropertyAggregationWithKeyAndDataType(aggregateType, type, dataType))
                    {
                        property = new Property()
                        {
                            DataType = dataType,
                            Name = name,
                            Id = id,
                            Type = type,
                            AggregateType = aggregateType
                        };
                        PluginLog.TraceMsg("ParseProperty Data: {0} : {1} : {2} : {3} : {4}", propertyString[0], propertyString[1], propertyString[2],
                                                                                              propertyString[3], propertyString[4]);
                    }
                    else
                    {
                        // property stays null here, so the caller drops this entry.
                        PluginLog.TraceErr("ParseProperty Aggregate Type is not matched with Property Data Type or Property Type.");
                    }
                }
                else
                {
                    PluginLog.TraceErr("ParseProperty invalid property parameters");
                }
            }
            catch (InvalidCastException)
            {
                PluginLog.TraceErr("ParseProperty to falied cast property data");
                return null;
            }
            catch (Exception e)
            {
                PluginLog.TraceErr("ParseProperty Exception : {0}", e.Message);
                return null;
            }

            // Non-null only when all five fields passed and the aggregation check succeeded.
            return property;
        }
    }
}
