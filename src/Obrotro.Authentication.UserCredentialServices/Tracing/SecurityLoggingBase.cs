/*
 * Static trace helpers for one module type T. Every call goes through one shared Trace built from
 * typeof(T), so lines carry the module name Trace derives from T.
 */
using System.Globalization;
using Obrotro.Diagnostics;

namespace Obrotro.Authentication.UserCredentialServices.Tracing
{
    /// <summary>
    /// Trace and security-event logging of one trace module (T). Security events carry their event id.
    /// </summary>
    public class SecurityLoggingBase<T> where T : TraceModule
    {
        private static readonly Trace Tracer = new Trace(typeof(T));

        public static void TraceInformation(string format, params object[] args)
        {
            Tracer.TraceMsg(format, args);
        }

        public static void TraceWarning(string format, params object[] args)
        {
            Tracer.LogTrace(Trace.Category.Information, Trace.SeverityLevel.Warning, Format(format, args));
        }

        public static void TraceError(string format, params object[] args)
        {
            Tracer.TraceErr(format, args);
        }

        /// <summary>
        /// Writes under the kind "Information/Info" with the event id in front. For example,
        /// TraceSecurity(7, "user {0}", "x") writes "Security event 7: user x".
        /// </summary>
        public static void TraceSecurity(uint eventId, string format, params object[] args)
        {
            Tracer.LogTrace(Trace.Category.Information, Trace.SeverityLevel.Info, "Security event " + eventId + ": " + Format(format, args));
        }

        /// <summary>
        /// Formats with the invariant culture only when arguments are given, so a message with
        /// literal braces and no args passes through unchanged.
        /// </summary>
        private static string Format(string format, object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
        }
    }
}
