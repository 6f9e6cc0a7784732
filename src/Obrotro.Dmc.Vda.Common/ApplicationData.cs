namespace Obrotro.Dmc.Vda.Common
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>An application window of a session, as the session object lists it.</summary>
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
