/*
 * Shared back end of the trace classes. It turns a format and arguments into text, resolves a
 * module name from a type, and writes "module: message" to System.Diagnostics.Trace with the kind
 * as its category.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace Obrotro.Diagnostics
{
    /// <summary>Formats a trace line, prefixes the module's name and writes it through System.Diagnostics.Trace.</summary>
    internal static class TraceWriter
    {
        /// <summary>True when a listener other than the default one is there to receive the lines.</summary>
        internal static bool HasListener
        {
            get
            {
                // Trace.Listeners normally holds a DefaultTraceListener, so true means some other
                // listener was added.
                foreach (TraceListener listener in System.Diagnostics.Trace.Listeners)
                {
                    if (!(listener is DefaultTraceListener))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        internal static string Format(string fmt, object[] args)
        {
            if (fmt == null)
            {
                return string.Empty;
            }

            // A null format yields an empty string. With no args the format is returned
            // unformatted, so literal braces survive.
            return args == null || args.Length == 0 ? fmt : string.Format(CultureInfo.InvariantCulture, fmt, args);
        }

        internal static void Write(string module, string kind, string message)
        {
            // The base TraceListener writes the category first, as in "Error: Auth: failed".
            // Because Trace.WriteLine is conditional on TRACE, the call is kept only if this
            // assembly is built with TRACE defined.
            System.Diagnostics.Trace.WriteLine(string.Concat(module, ": ", message), kind);
        }

        internal static string ModuleName(Type traceModuleType)
        {
            if (traceModuleType == null)
            {
                return string.Empty;
            }

            var attributes = traceModuleType.GetCustomAttributes(typeof(TracingModuleAttribute), false);
            // Only an attribute declared on the type itself counts, since inheritance is off.
            return attributes.Length > 0 ? ((TracingModuleAttribute)attributes[0]).ModuleName : traceModuleType.Name;
        }
    }
}
