namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// The call carried on a WebRTC redirection connection.
    /// </summary>
    public class WebrtcCallInfo
    {
    }
}
