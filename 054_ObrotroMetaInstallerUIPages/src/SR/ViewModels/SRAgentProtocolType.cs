namespace Obrotro.MetaInstaller.UI.Pages.SR.ViewModels
{
    /// <summary>
    /// Names the values that SRDataModel.SRProtocolForAgent is expected to hold as text.
    /// </summary>
    public enum SRAgentProtocolType
    {
        /// <summary>
        /// HTTPS protocol. This is currently the default.
        /// </summary>
        Https,

        /// <summary>
        /// HTTP protocol. This is sometimes useful for testing only.
        /// </summary>
        Http
    }
}
