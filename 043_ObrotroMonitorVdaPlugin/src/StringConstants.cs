/*
 * Holds performance-counter names: the Process category, its processor-time and process-ID
 * counters, and the _Total instance.
 */
namespace Obrotro.Monitor.VdaPlugin
{
    internal static class StringConstants
    {
        internal const string Total = "_Total";
        internal const string Process = "Process";
        internal const string ProcessArg = "% Processor Time";
        internal const string IdProcess = "ID Process";
    }
}
