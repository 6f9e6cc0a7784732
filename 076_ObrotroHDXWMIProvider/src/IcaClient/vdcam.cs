using System.Runtime.InteropServices;

namespace Obrotro.HDX.WMI.Provider.IcaClient
{
    /// <summary>
    /// The audio codec library of the ICA audio channel: a wire format's codec and bit rate.
    /// </summary>
    internal static class vdcam
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FORMAT_ID
        {
            public ushort iFormat;
            public ushort wSubFormat;
        }

        [DllImport("vdcam.dll")]
        public static extern uint GetBitRate(FORMAT_ID format);

        [DllImport("vdcam.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        public static extern string GetCodec(FORMAT_ID format);
    }
}
