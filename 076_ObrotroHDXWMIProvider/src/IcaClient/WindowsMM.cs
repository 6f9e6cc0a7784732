/*
 * Mirrors the Windows wave format structures byte for byte for marshalling. Pack = 1 removes all
 * padding, giving WAVEFORMATEX 18 bytes and WAVEFORMATEXTENSIBLE 40.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.HDX.WMI.Provider.IcaClient
{
    /// <summary>
    /// The Windows multimedia wave format structures (mmreg.h).
    /// </summary>
    internal static class WindowsMM
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WAVEFORMATEX
        {
            public ushort wFormatTag;
            public ushort nChannels;
            public uint nSamplesPerSec;
            public uint nAvgBytesPerSec;
            public ushort nBlockAlign;
            public ushort wBitsPerSample;
            public ushort cbSize;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WAVEFORMATEXTENSIBLE
        {
            /// <summary>
            /// Format comes first, so a pointer to the extensible structure can also be read as a
            /// plain WAVEFORMATEX. The 22 bytes after it hold the three extra fields.
            /// </summary>
            public WAVEFORMATEX Format;
            public ushort wValidBitsPerSample;
            public uint dwChannelMask;
            public Guid SubFormat;
        }
    }
}
