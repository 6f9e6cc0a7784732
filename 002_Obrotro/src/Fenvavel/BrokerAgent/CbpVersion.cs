namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <remarks> This enum covers all possible Broker Protocol Version.
    /// There should only be one version of CBP in single VDA
    /// The value of CbpVersion needs to be in sync with what the IdP sends to VDA in Command:XML
    /// Once change on one side is made, sync the code for the other one.
    /// </remarks>
    public enum CbpVersion
    {
        CBPv1,          // CBPv1
        CBPv1_5,        // CBPv1.5
        /// <summary>
        /// CBPv_Max aliases CBPv1_5, so both names equal 1; when a newer version is added, this
        /// alias must be moved to it.
        /// </summary>
        CBPv_Max = CBPv1_5, 
        /// <summary>
        /// UnInitialized follows the alias and so takes 2, one past the highest real version, not
        /// 0.
        /// </summary>
        UnInitialized  // for uninitialized value
    }
}
