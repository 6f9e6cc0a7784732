/*
 * Keeps numeric data-collection settings together as members of one enum.
 */
namespace Obrotro.Monitor.VdaPlugin.AnalyticsDataCollectionEngine
{
    public enum VdaDataCollectionConstants
    {
        PUSH = 0,
        /// <summary>
        /// Takes the value 1, following PUSH.
        /// </summary>
        COLLECT,
        PRIMARY_KEY_ID = 999,
        AllowedDuration = 2000,
        DEFAULT_PUSH_INTERVAL = 60000,
        MaxAllowedDuration = 2000,
        MaxPayloadSizeinKB = 5
    }
}
