using System;
using System.Collections.Generic;
using System.Linq;
using static Obrotro.Monitor.VdaPlugin.Constants;
namespace Obrotro.Monitor.VdaPlugin
{
    public static class VdaConfigValidatorUtils
    {
        /// <summary>
        /// Vaildates the property and returns it if it exist in the propertyDataCollection
        /// </summary>
        /// <param name="registryReadValue">value from registry</param>
        /// <param name="propertries">list of all properties in the provided class</param>
        /// <param name="propertyName">validated property</param>
        /// <returns>true on success status</returns>
        public static bool ValidateAndGetPropertyName(string registryReadValue, List<string> propertries, out string propertyName)
        {
            // The comparison ignores case, and the output keeps the registry's spelling rather
            // than the class's spelling.
            if (propertries.Exists(a => a.ToUpper() == registryReadValue.ToUpper()))
            {
                propertyName = registryReadValue;
                return true;
            }
            propertyName = STR_INVALID;
            return false;

        }


        /// <summary>
        /// Vaildatees that Operation type is timer or event
        /// </summary>
        /// <param name="registryReadValue">value from registry</param>
        /// <param name="operationtype">timer or event based on value</param>
        /// <returns>true on success status</returns>
        public static bool ValidateAndGetOperationType(int registryReadValue, out Operationtype operationtype)
        {
            // Only 0 and 1 are accepted. Which operation type each value means follows the
            // declaration order of Operationtype.
            if (registryReadValue == 0 || registryReadValue == 1)
            {
                operationtype = (Operationtype)registryReadValue;
                return true;
            }
            operationtype = Operationtype.Timer;
            return false;
        }

        /// <summary>
        /// Validates the WMI event type in the enumerator and add to the event type list
        /// </summary>
        /// <param name="registryReadValue">value from registry</param>
        /// <param name="operationtype">operation type of the confdata(i.e. Timer,Event)</param>
        /// <param name="eventTypes" >Event types</param>
        /// <returns>true on success status</returns>
        public static bool ValidateAndGetEventType(string registryReadValue, Operationtype operationtype, ref List<WMIEventType> eventTypes)
        {
            // Entries that are empty, not numeric or not defined in WMIEventType are skipped one
            // at a time. Example: "x,,N" keeps only N, provided N is defined.
            string[] EventType_Result = registryReadValue.Split(',');
            if (EventType_Result == null)
            {
                return false;
            }

            foreach (string eventTypeString in EventType_Result)
            {
                try
                {
                    // A non-numeric entry makes Convert.ToInt32 throw. The exception is caught per
                    // entry, so the remaining entries are still read.
                    if (!string.IsNullOrEmpty(eventTypeString) && Enum.IsDefined(typeof(WMIEventType), Convert.ToInt32(eventTypeString)))
                    {
                        eventTypes.Add((WMIEventType)Convert.ToInt32(eventTypeString));
                    }
                }
                catch (Exception e)
                {
                    PluginLog.TraceErr("ValidateEventType exception : {0}", e.Message);
                }
            }

            // An empty result fails only for Event. For Timer an empty list is still accepted.
            if (!eventTypes.Any() && operationtype == Operationtype.Event)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Validates the ClassId and adds it to the classIdList
        /// </summary>
        /// <param name="registryReadValue">value from registry</param>
        /// <param name="classIdList">collection of classIds</param>
        /// <param name="classId">Validated classId</param>
        /// <returns>true on success status</returns>
        public static bool ValidateAndGetClassId(int registryReadValue, List<int> classIdList, out int classId)
        {
            // Success has a side effect: the id is added to classIdList, so the same id is refused
            // for every later config. A duplicate yields INT_INVALID.
            if (classIdList.Contains(registryReadValue))
            {
                classId = INT_INVALID;
                return false;
            }
            classIdList.Add(registryReadValue);
            classId = registryReadValue;
            return true;
        }

        /// <summary>
        /// Validates the aggregate type
        /// </summary>
        /// <param name="registryReadValue">value from registry</param>
        /// <param name="aggregate">Validated aggregate type</param>
        /// <returns>true on success status</returns>
        public static bool ValidateAndGetAggregateType(int registryReadValue, out bool aggregate)
        {
            // Only 0 and 1 are accepted, and they map to false and true.
            if (registryReadValue == 0 || registryReadValue == 1)
            {
                aggregate = Convert.ToBoolean(registryReadValue);
                return true;
            }
            aggregate = false;
            return false;
        }

        /// <summary>
        /// Validates the namespace
        /// </summary>
        /// <param name="registryReadValue">value from registry</param>
        /// <param name="nameSpace">Validated namespace</param>
        /// <returns>true on success status</returns>
        public static bool ValidateAndGetNameSpace(string registryReadValue, out string nameSpace)
        {
            // An empty string is rejected. A null value never reaches this check, because the
            // caller's ToString throws first.
            if (registryReadValue.Length < 1)
            {
                nameSpace = STR_INVALID;
                return false;
            }
            nameSpace = registryReadValue;
            return true;
        }
        /// <summary>
        /// Validates the class name
        /// </summary>
        /// <param name="registryReadValue">value from registry</param>
        /// <param name="className">Validated class name</param>
        /// <returns>true on success status</returns>
        public static bool ValidateAndGetClassName(string registryReadValue, out string className)
        {
            if (registryReadValue.Length < 1)
            {
                className = STR_INVALID;
                return false;
            }
            className = registryReadValue;
            return true;
        }

        /// <summary>
        /// Validates the properties from registry
        /// </summary>
        /// <param name="registryReadValue">value from registry</param>
        /// <param name="strPropertries">Validated properties</param>
        /// <returns>true on success status</returns>
        public static bool ValidateAndGetPropertyArray(string[] registryReadValue, out string[] strPropertries)
        {
            // An empty array is rejected. A null array throws, and the caller catches it.
            if (registryReadValue.Length > 0)
            {
                strPropertries = registryReadValue;
                return true;
            }
            strPropertries = null;
            return false;
        }

        /// <summary>
        /// Validates the collection interval
        /// </summary>
        /// <param name="registryReadValue">value from registry</param>
        /// <param name="collectInterval">Validated collection interval</param>
        /// <param name="operationtype">operation type of the confdata(i.e. Timer,Event)</param>
        /// <returns>true on success status</returns>
        public static bool ValidateAndGetCollectionInterval(int registryReadValue, out int collectInterval, Operationtype operationtype)
        {
            // For Event the interval is always 0 and always valid, whatever value was read.
            if (operationtype == Operationtype.Event)
            {
                collectInterval = 0;
                return true;
            }
            else
            {

                // The value must be strictly positive, so 0, which is also what a missing value
                // reads as, fails.
                if (registryReadValue > 0)
                {
                    collectInterval = registryReadValue;
                    return true;
                }
                collectInterval = INT_INVALID;
                return false;
            }
        }

        /// <summary>
        /// Validates the push interval
        /// </summary>
        /// <param name="registryReadValue">value from registry</param>
        /// <param name="pushInterval">Validated push interval</param>
        /// <returns>true on success status</returns>
        public static bool ValidateAndGetPushInterval(int registryReadValue, out int pushInterval)
        {
            // The bound is inclusive: 300 passes and 299 fails.
            if (registryReadValue >= MIN_PUSH_INTERVAL)
            {
                pushInterval = registryReadValue;
                return true;
            }
            pushInterval = INT_INVALID;
            return false;
        }

        /// <summary>
        /// Validates the property data type
        /// </summary>
        /// <param name="registryReadValue">value from registry</param>
        /// <param name="propertyType">Validated property data type</param>
        /// <returns>true on success status</returns>
        public static bool ValidateAndGetPropertyDataType(string registryReadValue, out PropertyDataType propertyType)
        {
            try
            {
                // Convert.ToInt32 turns null into 0 and throws on non-numeric text. Both outcomes
                // are handled, by the enum check or by the catch.
                int propertyTypeValue = Convert.ToInt32(registryReadValue);
                if (Enum.IsDefined(typeof(PropertyDataType), propertyTypeValue))
                {
                    propertyType = (PropertyDataType)propertyTypeValue;
                    return true;
                }
                propertyType = PropertyDataType.String;
                return false;
            }
            catch (Exception e)
            {
                PluginLog.TraceErr("Property DataType Value is in wrong format, exception: {0}", e.Message);
                propertyType = PropertyDataType.String;
                return false;
            }
        }

        /// <summary>
        /// Validates the property type
        /// </summary>
        /// <param name="registryReadValue">Value to check </param>
        /// <param name="type">Property type as key, dynamic or static</param>
        /// <returns>true on success status</returns>
        public static bool ValidateAndGetPropertyType(string registryReadValue, out PropertyType type)
        {
            try
            {
                int typeReturned = Convert.ToInt32(registryReadValue);
                if (Enum.IsDefined(typeof(PropertyType), typeReturned))
                {
                    type = (PropertyType)typeReturned;
                    return true;
                }
                type = PropertyType.Static;
                return false;
            }
            catch (Exception e)
            {
                PluginLog.TraceErr("Property Type Value is in wrong format, exception: {0}", e.Message);

                type = PropertyType.Static;
                return false;
            }
        }

        /// <summary>
        /// validate the aggregate type
        /// </summary>
        /// <param name="registryReadValue">value of the aggregateType needs to be validated</param>
        /// <param name="aggregateType">aggregate type in the property</param>
        /// <returns>true on success status</returns>
        public static bool ValidateAndGetAggregateType(string registryReadValue, out AggregateType aggregateType)
        {
            try
            {
                int aggregateTypeReturned = Convert.ToInt32(registryReadValue);
                if (Enum.IsDefined(typeof(AggregateType), aggregateTypeReturned))
                {
                    aggregateType = (AggregateType)aggregateTypeReturned;
                    return true;
                }
                aggregateType = AggregateType.None;
                return false;
            }
            catch (Exception e)
            {
                PluginLog.TraceErr("Property Aggregate Type Value is in wrong format, exception: {0}", e.Message);

                aggregateType = AggregateType.None;
                return false;
            }
        }

        /// <summary>
        /// Validates the property id
        /// </summary>
        /// <param name="registryReadValue">value of the ID needs to be validated</param>
        /// <param name="propertyIdList">List of the the property id added for property validation</param>
        /// <param name="id"> validated id</param>
        /// <returns>true on success status</returns>
        public static bool ValidateAndGetPropertyId(string registryReadValue, List<int> propertyIdList, out int id)
        {
            int propertyIdReturned;

            try
            {
                propertyIdReturned = Convert.ToInt32(registryReadValue);
                // Ids must be unique within the list passed in. An id is added to that list only
                // when it passes.
                if (propertyIdList.Contains(propertyIdReturned))
                {
                    id = INT_INVALID;
                    return false;
                }
                else
                {
                    propertyIdList.Add(propertyIdReturned);
                    id = propertyIdReturned;
                    return true;
                }
            }
            catch (Exception e)
            {
                PluginLog.TraceErr("Property Id Value is in wrong format, exception: {0}", e.Message);

                id = INT_INVALID;
                return false;
            }
        }

        /// <summary>
        /// Validates the property aggregation for 
        /// the key propertyType with aggregateType other than None
        /// and  the non-integer dataType with aggregateType Avg,Max,Min,Sum
        /// </summary>
        /// <param name="aggregateType">aggregate type in the property</param>
        /// <param name="propertyType">Static, Dynamic, Key</param>
        /// <param name="dataType">Property datatype</param>
        /// <returns>true on success status</returns>
        public static bool ValidatePropertyAggregationWithKeyAndDataType(AggregateType aggregateType, PropertyType propertyType, PropertyDataType dataType)
        {
            // A Key property must not aggregate at all.
            if (propertyType == PropertyType.Key && aggregateType != AggregateType.None)
            {
                return false;
            }

            // Arithmetic aggregates (Average, Maximum, Minimum, Sum) need Integer data. Other data
            // types may use only the remaining aggregate types.
            if (dataType != PropertyDataType.Integer)
            {
                switch (aggregateType)
                {
                    case AggregateType.Average:
                    case AggregateType.Maximum:
                    case AggregateType.Minimum:
                    case AggregateType.Sum:
                        return false;
                }
            }
            return true;
        }
    }
}
