/*
 * Constant protocol names; callers embed const values, so a change needs them recompiled.
 */
namespace Obrotro.Fenvavel.BrokerAgent
{
    public static class InternalProtocols
    {
        public const string IcaProtocol = "ICA";
        public const string RdpProtocol = "RDP";
    }
}
