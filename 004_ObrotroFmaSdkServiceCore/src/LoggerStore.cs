/*
 * Holds one IFmaLog per area of the service. Every slot starts as the base logger, and callers can
 * replace any slot except Base afterwards.
 */
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Logging;

namespace Obrotro.Fma.Sdk.ServiceCore
{
  public class LoggerStore : ILoggerStore
  {
    public LoggerStore(IFmaLog baseLogger)
    {
      // Base is set first because every other slot copies it, so areas with no logger of their own
      // still trace through Base.
      Base = baseLogger;
      Dal = Base;
      Ism = Base;
      Cmdlet = Base;
      KeySharing = Base;
      Task = Base;
      Filtering = Base;
      ConfigLogging = Base;
    }

    public IFmaLog Base { get; }

    public IFmaLog Dal { get; set; }

    public IFmaLog Ism { get; set; }

    public IFmaLog Cmdlet { get; set; }

    public IFmaLog KeySharing { get; set; }

    public IFmaLog Task { get; set; }

    public IFmaLog Filtering { get; set; }

    public IFmaLog ConfigLogging { get; set; }
  }
}
