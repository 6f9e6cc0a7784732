using System;
using System.Reflection;

namespace Obrotro.Utils.Diagnostics
{
    /// <summary>
    /// Traces the entry, messages, exceptions and exit of one method through System.Diagnostics.Trace.
    /// </summary>
    public class FunctionTrace
    {
        private readonly string _method;

        private FunctionTrace(MethodBase method)
        {
            _method = (method == null) ? "?" : method.DeclaringType?.Name + "." + method.Name;
        }

        public static FunctionTrace Enter(MethodBase method)
        {
            FunctionTrace trace = new FunctionTrace(method);
            trace.Write("Enter");
            return trace;
        }

        public void Log(string format, params object[] args)
        {
            Write((args == null || args.Length == 0) ? format : string.Format(format, args));
        }

        public void Except(Exception ex)
        {
            Write("Exception: " + ex);
        }

        public void Exit()
        {
            Write("Exit");
        }

        private void Write(string message)
        {
            System.Diagnostics.Trace.WriteLine(_method + ": " + message, "Obrotro.HDX.WMI.Provider");
        }
    }
}
