/*
 * Lays out fields in native order, so each entry of the array that WTSEnumerateSessions returns
 * can be marshalled into this struct.
 */
namespace Obrotro.Dmc.Vda.Common
{
    using System.Runtime.InteropServices;

    /// <summary>A session as WTSEnumerateSessions lists it.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WTS_SESSION_INFO
    {
        public uint SessionID;

        [MarshalAs(UnmanagedType.LPStr)]
        public string pWinStationName;

        public WTS_CONNECTSTATE_CLASS State;
    }
}
