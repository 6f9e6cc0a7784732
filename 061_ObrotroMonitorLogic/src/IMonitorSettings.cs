using System.CodeDom.Compiler;

namespace Obrotro.Monitor.Logic
{
    [GeneratedCode("RegistrySettingsGenerator", "7.24.10000.0")]
    public interface IMonitorSettings
    {
        int StartupRetryPeriodLimitMs { get; }

        int StartupRetryPeriodStartMaxMs { get; }
    }
}
