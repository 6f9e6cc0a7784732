namespace Obrotro.Monitor.VdaPlugin
{
    /// <summary>
    /// The values of a provider's SimulationMode setting: Off reads the machine, 1 replays {ProviderName}.xml.
    /// </summary>
    public static class SimModes
    {
        public const int Off = 0;
    }
}
