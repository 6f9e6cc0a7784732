using Obrotro.Fma.Sdk.Registry;
using System;

namespace Obrotro.Fma.Sdk.EventLog
{
    public class EventRegistryAccess
    {
        IRegistryAccess baseAccess;

        /// <summary>
        /// Constructs a new EventRegistryAccess instance to wrap known event log handling registry keys
        /// </summary>
        /// <param name="baseAccess">An instance of the registry access to read registry keys from.</param>
        public EventRegistryAccess(IRegistryAccess baseAccess)
        {
            this.baseAccess = baseAccess;
        }

        private static String MakePath(String groupName, String valueName)
        {
            // For example ("GroupA", "SuppressThresholdCount") gives
            // "EventLogControl\GroupA\SuppressThresholdCount".
            return String.Join("\\", new[] { "EventLogControl", groupName, valueName });
        }

        /// <summary>
        /// Determines if an event log group is enabled for suppressing logs when under a certain condition (depending on the throttle type).
        /// </summary>
        /// <param name="groupName">The event log group to check.</param>
        /// <param name="defaultValue">The value to return if the group is not specified.</param>
        /// <returns>True if the event group is enabled, otherwise false.</returns>
        public bool IsSectionToBeSuppressed(String groupName, bool defaultValue)
        {
            // Any nonzero value turns suppression on; a value that is not an Int32 makes the cast
            // throw.
            Int32 val = (Int32)baseAccess.ReadValue(MakePath(groupName, "SuppressRepeatedMessage"), RegistryAccessCacheSetting.OneMinuteCache, (defaultValue == true ? 1 : 0));

            return (val != 0);
        }

        /// <summary>
        /// Reads the relevant settings for event logging time based throttling from the Windows registry.
        /// Ideally this would be called once, then applied to all stores and the event log used by the considered product.
        /// </summary>
        /// <param name="groupName">The event log group to load.</param>
        /// <param name="defaultValues">The default values to return if settings are not found.</param>
        /// <returns>A throttling container object with the loaded settings.</returns>
        public TimeBasedSuppressConfig GetTimeBasedConfig(String groupName, TimeBasedSuppressConfig defaultValues)
        {

            Int32 suppressThresholdCount = (Int32)baseAccess.ReadValue(MakePath(groupName, "SuppressThresholdCount"), RegistryAccessCacheSetting.OneMinuteCache, defaultValues.SuppressThresholdCount);

            // Minutes are rounded to whole numbers, for example 90 seconds becomes 2.
            Int32 defaultThresholdWindowDuration = Convert.ToInt32(defaultValues.ThresholdWindowDuration.TotalMinutes);
            Int32 thresholdWindowDuration = (Int32)baseAccess.ReadValue(MakePath(groupName, "ThresholdWindowDurationMinutes"), RegistryAccessCacheSetting.OneMinuteCache, defaultThresholdWindowDuration);

            Int32 defaultRemoveSuppressQuietDurationMinutes = Convert.ToInt32(defaultValues.RemoveSuppressQuietDuration.TotalMinutes);
            // Each value is read with a one-minute cache, so a registry change can take up to a
            // minute to apply.
            Int32 unsuppressQuietDuration = (Int32)baseAccess.ReadValue(MakePath(groupName, "UnsuppressQuietDurationMinutes"), RegistryAccessCacheSetting.OneMinuteCache, defaultRemoveSuppressQuietDurationMinutes);

            return new TimeBasedSuppressConfig(
                suppressThresholdCount, TimeSpan.FromMinutes(thresholdWindowDuration),
                 TimeSpan.FromMinutes(unsuppressQuietDuration));
        }
    }
}
