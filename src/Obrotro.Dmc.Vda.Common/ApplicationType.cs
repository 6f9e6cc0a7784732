namespace Obrotro.Dmc.Vda.Common
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>How an application window runs: on this machine, hosted, or packaged by App-V.</summary>
    [Serializable]
    [ComVisible(true)]
    public enum ApplicationType
    {
        Local,
        Hosted,
        AppV
    }
}
