/*
 * Implements the log interface by forwarding every call, with its level and message unchanged, to
 * the one LogSourceModule given at construction; a derived class only has to supply that module.
 */
namespace Obrotro.Fma.Sdk.Utilities.Logging
{
    /// <summary>Base of a service's own log class: a log that writes to one trace module.</summary>
    public abstract class LogInstance : IFmaLog
    {
        protected LogInstance(LogSourceModule cdfModule)
        {
            this.module = cdfModule;
        }

        /// <summary>
        /// Readonly, so the target module is fixed for the object's whole life.
        /// </summary>
        private readonly LogSourceModule module;

        public void TraceMsg(FmaLog.SeverityLevel level, string message)
        {
            module.TraceMsg(level, message);
        }

        public void TraceErr(string message)
        {
            module.TraceErr(message);
        }

        public void TraceEntryExit(string message)
        {
            module.TraceEntryExit(message);
        }

        public bool IsTracingMessage()
        {
            return module.IsTracingMessage();
        }

        public bool IsTracingError()
        {
            return module.IsTracingError();
        }
    }
}
