/*
 * A serializable, COM-visible int enum of application kinds: Local 0, Hosted 1, AppV 2.
 */
namespace Obrotro.Monitor.VdaPlugin
{
    using System;
    using System.Runtime.InteropServices;

    [Serializable]
    [ComVisible(true)]
    public enum ApplicationType : int
    {
        Local,
        Hosted,
        AppV
    }
}
