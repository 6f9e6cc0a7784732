namespace Obrotro.Monitor.Repository
{
    using Obrotro.Fma.Monitor.BrokerCodes;

    /// <summary>
    /// A machine's fault state as the int that the Machine entity stores (its broker fault-state code).
    /// </summary>
    public static class FaultState
    {
        public const int None = (int)MachineFaultStateCode.None;

        public const int Failure = (int)MachineFaultStateCode.Failure;
    }
}
