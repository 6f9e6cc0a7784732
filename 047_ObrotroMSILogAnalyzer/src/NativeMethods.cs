/*
 * Declares GetNativeSystemInfo with its SYSTEM_INFO layout. It reports the machine's own processor
 * architecture even to a 32-bit process running under WOW64.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.MSILogAnalyzer
{
    internal static class NativeMethods
    {
        /// <summary>
        /// Field order and sizes must match the native struct. IntPtr and UIntPtr keep the
        /// pointer-sized fields correct in both 32- and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct SYSTEM_INFO
        {
            public ushort wProcessorArchitecture;
            public ushort wReserved;
            public uint dwPageSize;
            public IntPtr lpMinimumApplicationAddress;
            public IntPtr lpMaximumApplicationAddress;
            public UIntPtr dwActiveProcessorMask;
            public uint dwNumberOfProcessors;
            public uint dwProcessorType;
            public uint dwAllocationGranularity;
            public ushort wProcessorLevel;
            public ushort wProcessorRevision;
        }

        [DllImport("kernel32.dll")]
        internal static extern void GetNativeSystemInfo(ref SYSTEM_INFO lpSystemInfo);
    }
}
