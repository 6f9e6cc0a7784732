/*
 * Normal or simulated execution mode; Normal is zero, the default.
 */
namespace Obrotro.Fenvavel.BrokerAgent
{
    public enum VdaExecutionMode
    {
        Normal,
        SimulatedPrimary,
        SimulatedSecondary,
    }
}
