/*
 * Collects shared constants: a command-queue command name, group policy event ids and the event
 * log channel they come from, a batch size, registry key and value names and an interval in
 * minutes. Also defines a three-state enum for the outcome of reading group policy data.
 */
namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
    public static class CommandQueueCommand
    {
        public const string CollectPatchData = "CollectHotfixInformation";
    }

    public static class ConstantIOStrings
    {
        // GPO Event IDs
        public const int GPO_TASK_START_EVENT = 4016;
        public const int GPO_SUCCESS_EVENT = 5016;
        public const int GPO_WARNING_EVENT = 6016;
        public const int GPO_ERROR_EVENT = 7016;
        public const int GPO_PROCESSING_START_EVENT = 4001;
        public const int CSE_BATCHSIZE = 30;
        public const int DESKTOP_READY_EVENT = 1000;
        public const string GPOLOGSOURCE = "Microsoft-Windows-GroupPolicy/Operational";

        //Registry
        public const string sessionsKeyName = "Software\\Obrotro\\ICA\\Session";
        public const string CtxSessions = "CtxSessions";
        public const string USERKEY = "UserSid";
        public const string USERNAMEKEY = "UserName";
        public const string DOMAINRKEY = "DomainName";
        public const int REMOVE_PREPARED_SESSIONS_INTERVAL_MINS = 10;
    }

    public enum GPODataState
    {
        /// <summary>
        /// Exception is 0, so a default GPODataState reads as Exception, not NoRecords.
        /// </summary>
        Exception = 0,
        NoRecords = 1,
        Present = 2,
    };
}
