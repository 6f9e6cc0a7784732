/*
 * Application window record laid out sequentially with 1-byte packing and a BSTR title, so field
 * order and types fix its unmanaged layout.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.Monitor.VdaPlugin
{
    [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(true), Serializable]

    public struct ApplicationData
    {
        [MarshalAs(UnmanagedType.BStr)]
        public string title;
        public IntPtr windowHandle;
        public bool status;
        public int processId;
        public ApplicationType type;
    }
}
