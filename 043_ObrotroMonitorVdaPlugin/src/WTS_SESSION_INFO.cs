/*
 * The managed layout of each entry that WTSEnumerateSessions returns; the field order must match
 * the native record.
 */
namespace Obrotro.Monitor.VdaPlugin
{
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct WTS_SESSION_INFO
    {
        public uint SessionID;

        [MarshalAs(UnmanagedType.LPStr)]
        public string pWinStationName;

        public WTS_CONNECTSTATE_CLASS State;
    }
}
