using Obrotro.Fma.Sdk.Registry;

namespace Obrotro.Fma.Sdk.ServiceCore
{
    //
    // Represents all settings from the registry that can be accessed by the service SDK.
    //
    public interface IRegistry : IRegistrySettings
    {
        /// <summary>
        /// Upper bound, in milliseconds, on the delay between startup retries.
        /// </summary>
        int StartupRetryPeriodLimitMs { get; }
        /// <summary>
        /// Maximum length, in milliseconds, of the first startup retry delay.
        /// </summary>
        int StartupRetryPeriodStartMaxMs { get; }
    }
}
