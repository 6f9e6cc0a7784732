/*
 * Turns strings that name members of five enums into the enum values. Each method follows the same
 * steps: list every defined value, key it by its general-format name, then look up the given
 * string and throw InvalidOperationException when it is absent. Nothing is cached, so every call
 * rebuilds its dictionary.
 */
using System;
using System.Linq;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Notifications.Interfaces;

namespace Obrotro.Monitor.Notifications.PowerShell
{
    public static class MonitorEnumConverter
    {
        public static NotificationRuleParameterType StringToParameterType(string typeName)
        {
            // ToString("G") yields the member name, so the keys are names only. A numeric string
            // such as "1" is rejected even where Enum.Parse would accept it, and the default
            // string comparer makes matching case-sensitive, so a name that differs only in letter
            // case also fails.
            var notificationRuleParameterTypes =
                Enum.GetValues(typeof (NotificationRuleParameterType)).Cast<NotificationRuleParameterType>()
                    .ToDictionary(targetType => targetType.ToString("G"));
            // A null typeName makes ContainsKey throw ArgumentNullException rather than reach the
            // InvalidOperationException branch.
            if (notificationRuleParameterTypes.ContainsKey(typeName))
            {
                return notificationRuleParameterTypes[typeName];
            }
            else
            {
                throw new InvalidOperationException("Attempting to assign invalid type to parameter");
            }
        }

        public static NotificationRuleTargetType StringToTargetType(string typeName)
        {
            var notificationRuleTargetTypes =
                Enum.GetValues(typeof(NotificationRuleTargetType)).Cast<NotificationRuleTargetType>()
                    .ToDictionary(targetType => targetType.ToString("G"));
           
            if (notificationRuleTargetTypes.ContainsKey(typeName))
            {
                return notificationRuleTargetTypes[typeName];
            }
            else
            {
                throw new InvalidOperationException("Attempting to assign invalid type to target");
            }
        }

        public static ConditionTargetType StringToConditionTargetType(string typeName)
        {
            // As in the other methods, if the enum ever defines two members with the same
            // underlying value, both produce the same name and ToDictionary throws
            // ArgumentException before any lookup.
            var conditionTargetTypes =
                Enum.GetValues(typeof(ConditionTargetType)).Cast<ConditionTargetType>()
                    .ToDictionary(targetType => targetType.ToString("G"));

            if (conditionTargetTypes.ContainsKey(typeName))
            {
            return conditionTargetTypes[typeName];
            }
            else
            {
                throw new InvalidOperationException("Attempting to assign invalid type to target");
            }
        }

        public static NotificationRuleActionType StringToActionType(string typeName)
        {
            var notificationRuleActionTypes =
                Enum.GetValues(typeof(NotificationRuleActionType)).Cast<NotificationRuleActionType>()
                    .ToDictionary(targetType => targetType.ToString("G"));

            if (notificationRuleActionTypes.ContainsKey(typeName))
            {
                return notificationRuleActionTypes[typeName];
            }
            else
            {
                throw new InvalidOperationException("Attempting to assign invalid type to action");
            }
        }

        /// <summary>
        /// Applies the same name lookup to NotificationGroupState; the parameter is a state name,
        /// but the rules are identical.
        /// </summary>
        public static NotificationGroupState StringToGroupState(string stateName)
        {
            var notificationGroupStates =
                Enum.GetValues(typeof(NotificationGroupState)).Cast<NotificationGroupState>()
                    .ToDictionary(targetType => targetType.ToString("G"));

            if (notificationGroupStates.ContainsKey(stateName))
            {
                return notificationGroupStates[stateName];
            }
            else
            {
                throw new InvalidOperationException("Attempting to assign invalid type to action");
            }
        }
    }
}
