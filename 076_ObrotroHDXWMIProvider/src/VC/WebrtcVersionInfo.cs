namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// A version reported on a WebRTC redirection connection.
    /// </summary>
    public class WebrtcVersionInfo
    {
    }
}
