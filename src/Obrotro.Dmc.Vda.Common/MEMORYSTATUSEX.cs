/*
 * Passed as a class, by reference, to GlobalMemoryStatusEx, which fills the fields in this
 * declared order.
 */
namespace Obrotro.Dmc.Vda.Common
{
    using System.Runtime.InteropServices;

    /// <summary>The memory figures that GlobalMemoryStatusEx fills in, in bytes.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public class MEMORYSTATUSEX
    {
        /// <summary>
        /// The call requires dwLength to hold the structure's size: 4 + 4 + 7 × 8 = 64 bytes.
        /// </summary>
        public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }
}
