namespace Obrotro.Fma.Sdk.InterServiceManager.Utilities.Logging
{
  using Obrotro.Fma.Sdk.Utilities.Logging;

  /// <summary>
  ///   Fma logging subsystem is setup to share logging pool on very first invocation for FMA component.
  ///   This object is just a placeholder of Log file object and wrapper on top of Fma logging subsystem.
  ///   This object permits code to automatically share a common log file interface.
  /// </summary>
  /// <remarks>
  ///   The calling code does not need to ensure that the shared object is initialized before it is used.
  /// </remarks>
  internal static class SharedLog
  {
    /// <summary>
    ///   Log object reference, to provided object
    /// </summary>
    private static IFmaLog log;

    /// <summary>
    ///   Initialize shared log object with provided log object (linked to Log file)
    /// </summary>
    /// <param name="ilog">log object</param>
    public static void InitLog(IFmaLog ilog) => log = ilog;

    /// <summary>
    ///   Write Message to Log file
    /// </summary>
    public static void TraceEntryExit(string traceMessage, params object[] args)
    {
      // Before InitLog is called, or after it is given null, every trace call quietly does
      // nothing.
      log?.TraceEntryExit(traceMessage, args);
    }

    /// <summary>
    ///   Write Error traces to Log file
    /// </summary>
    public static void TraceErr(string traceMessage, params object[] args)
    {
      log?.TraceErr(traceMessage, args);
    }

    /// <summary>
    ///   Write Trace traces to Log file
    /// </summary>
    public static void TraceMsg(string traceMessage, params object[] args)
    {
      log?.TraceMsg(traceMessage, args);
    }
  }
}
