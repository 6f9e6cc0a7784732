namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// Reader of the WebRTC redirection's diagnostic section of a session. The tree holds no layout of its
    /// connection records, so GetData reports the session's header only: whether the section has sessions in use.
    /// </summary>
    public class WebrtcSharedMemory : GfxCommonSharedMemory
    {
        public WebrtcSharedMemory()
            : base("CtxWebrtcDiagnosticData")
        {
        }

        public WebrtcSessionInfo GetData()
        {
            var header = (CTXGFXCOMMON_PERFDATA_HEADER)System.Runtime.InteropServices.Marshal.PtrToStructure(pBuffer, typeof(CTXGFXCOMMON_PERFDATA_HEADER));
            return (header.nEntries == 0) ? null : new WebrtcSessionInfo { SessionID = _sessionID, InUse = header.nInUseEntries > 0 };
        }
    }
}
