/*
 * One log per area: Base is read-only, while each area log can be replaced after construction.
 */
namespace Obrotro.Fma.Sdk.Utilities.Logging
{
    /// <summary>The logs of a service's areas.</summary>
    public interface ILoggerStore
    {
        IFmaLog Base { get; }

        IFmaLog Dal { get; set; }

        IFmaLog Ism { get; set; }

        IFmaLog Cmdlet { get; set; }

        IFmaLog KeySharing { get; set; }

        IFmaLog Task { get; set; }

        IFmaLog Filtering { get; set; }

        IFmaLog ConfigLogging { get; set; }
    }
}
