/*
 * Holds the MonitorData schema name constant for the mapping classes.
 */
namespace Obrotro.Monitor.Repository.Mappings.VShared
{
    public static class MappingConstants
    {
        public const string MonitorSchemaName = "MonitorData";
    }
}
