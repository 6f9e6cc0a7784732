using System.Runtime.InteropServices;

namespace Obrotro.Utils.Ole32
{
    /// <summary>
    /// COM impersonation of the WMI caller around reads that must run as that caller.
    /// </summary>
    public static class Ole32
    {
        [DllImport("ole32.dll")]
        public static extern int CoImpersonateClient();

        [DllImport("ole32.dll")]
        public static extern int CoRevertToSelf();
    }
}
