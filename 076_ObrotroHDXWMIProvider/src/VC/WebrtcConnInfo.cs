namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// One WebRTC redirection connection: the process that owns it and its id.
    /// </summary>
    public class WebrtcConnInfo
    {
        public uint pid;
        public uint id;
    }
}
