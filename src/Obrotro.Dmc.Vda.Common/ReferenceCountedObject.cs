namespace Obrotro.Dmc.Vda.Common
{
    using System.Runtime.InteropServices;

    /// <summary>Base of the COM objects that the local server serves: each one in use counts as a use of the server.</summary>
    [ComVisible(false)]
    public class ReferenceCountedObject
    {
        public ReferenceCountedObject()
        {
            ExeCOMServer.Instance.ResetIdleTimer();
        }
    }
}
