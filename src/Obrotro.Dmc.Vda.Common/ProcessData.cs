namespace Obrotro.Dmc.Vda.Common
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>A process of a session, as the session object lists it.</summary>
    [ComVisible(true), Serializable]
    public struct ProcessData
    {
        public int ProcessId { get; set; }
        public string ProcessName { get; set; }
        public int SessionId { get; set; }
        public string UserName { get; set; }
    }
}
