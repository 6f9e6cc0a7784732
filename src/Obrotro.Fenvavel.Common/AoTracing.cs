using Obrotro.Fenvavel.FenvavelUtilities;

namespace Obrotro.Fenvavel.Common
{
    /// <summary>The always-on trace: its lines go to the agent's log.</summary>
    public static class AoTracing
    {
        public static void AoTraceInfo(string format, params object[] args)
        {
            Log.TraceMsg(format, args);
        }

        public static void AoTraceError(string format, params object[] args)
        {
            Log.TraceErr(format, args);
        }
    }
}
