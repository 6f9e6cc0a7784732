using Obrotro.Fma.Sdk.Utilities;

namespace Obrotro.Monitor.Logic
{
    /// <summary>
    /// Interface for reading settings for various features of the Monitor Service
    /// </summary>
    public interface IMonitorSettings 
    {
        /// <summary>Property for StartupRetryPeriodLimitMs.
        /// </summary>
        int StartupRetryPeriodLimitMs { get; }

        /// <summary>Property for StartupRetryPeriodStartMaxMs.
        /// </summary>
        int StartupRetryPeriodStartMaxMs { get; }
    }
}

// DO NOT MODIFY THE NEXT BIT
#pragma warning disable 1591

namespace Obrotro.Monitor.Logic
{
    /// <summary>
    /// Interface for reading settings for various features of the Monitor Service
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("RegistrySettingsGenerator", "7.24.10000.0")]
    public interface IEventLogSettings 
    {

        /// <summary>Gets the Registry property.
        /// </summary>
        Fma.Sdk.Registry.IRegistryAccess GetRegistry();
    }
}

namespace Obrotro.Monitor.Logic
{
    /// <summary>
    /// Interface for reading settings for various features of the Monitor Service
    /// </summary>
    public interface ISecretRegistrySettings 
    {
    }
}

namespace Obrotro.Monitor.Logic
{
    /// <summary>
    /// Interface for reading settings for various features of the Monitor Service
    /// </summary>
    public interface IDBConnectionSettings : Obrotro.Fma.Sdk.Registry.IRegistrySettings
    {
    }
}
#pragma warning restore 1591
