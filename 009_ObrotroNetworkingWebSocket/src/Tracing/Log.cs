using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.Networking.WebSocket.Tracing
{
    /// <summary>
    /// The library's trace channels, one per layer; each writes through a trace module of the project's tracing
    /// library under the name "Obrotro.Networking.WebSocket.&lt;channel&gt;".
    /// </summary>
    public static class Log
    {
        public static readonly TraceChannel Core = new TraceChannel("Core");
        public static readonly TraceChannel CoreDebug = new TraceChannel("CoreDebug");
        public static readonly TraceChannel Datagram = new TraceChannel("Datagram");
        public static readonly TraceChannel Rpc = new TraceChannel("Rpc");
        public static readonly TraceChannel RpcDebug = new TraceChannel("RpcDebug");
        public static readonly TraceChannel Hub = new TraceChannel("Hub");
    }

    /// <summary>
    /// One trace channel. A line is led by its trace context (TC) when one is given; entry/exit and performance
    /// traces return the scope whose Dispose writes the exit line. The context overloads are generic so that a
    /// text first argument binds to the format overloads, whose format may itself be led by a context text.
    /// </summary>
    public sealed class TraceChannel
    {
        private readonly TraceModule m_module;

        internal TraceChannel(string name)
        {
            m_module = new TraceModule("Obrotro.Networking.WebSocket." + name);
        }

        public void TraceInformation(string fmt, params object[] args) => m_module.TraceInformation(Format(null, fmt, args));
        public void TraceInformation<TContext>(TContext context, string fmt, params object[] args) where TContext : TC => m_module.TraceInformation(Format(context, fmt, args));
        public void TraceVerbose(string fmt, params object[] args) => m_module.TraceInformation(Format(null, fmt, args));
        public void TraceVerbose<TContext>(TContext context, string fmt, params object[] args) where TContext : TC => m_module.TraceInformation(Format(context, fmt, args));
        public void TraceWarning(string fmt, params object[] args) => m_module.TraceWarning(Format(null, fmt, args));
        public void TraceWarning<TContext>(TContext context, string fmt, params object[] args) where TContext : TC => m_module.TraceWarning(Format(context, fmt, args));
        public void TraceError(string fmt, params object[] args) => m_module.TraceError(Format(null, fmt, args));
        public void TraceError<TContext>(TContext context, string fmt, params object[] args) where TContext : TC => m_module.TraceError(Format(context, fmt, args));
        public void TraceEntry(string fmt, params object[] args) => m_module.TraceEntry(Format(null, fmt, args));
        public void TraceEntry<TContext>(TContext context, string fmt, params object[] args) where TContext : TC => m_module.TraceEntry(Format(context, fmt, args));
        public void TraceExit(string fmt, params object[] args) => m_module.TraceExit(Format(null, fmt, args));
        public void TraceExit<TContext>(TContext context, string fmt, params object[] args) where TContext : TC => m_module.TraceExit(Format(context, fmt, args));

        /// <summary>Writes the entry line now and the exit line when the returned scope is disposed.</summary>
        public IDisposable TraceEntryExit([CallerMemberName] string fmt = "", params object[] args) => TraceEntryExit<TC>(null, fmt, args);

        public IDisposable TraceEntryExit<TContext>(TContext context, string fmt, params object[] args) where TContext : TC
        {
            string message = Format(context, fmt, args);
            m_module.TraceEntry(message);
            return new Scope(() => m_module.TraceExit(message));
        }

        /// <summary>Writes, when the returned scope is disposed, the line that the function makes of the elapsed time.</summary>
        public IDisposable TracePerformance(TC context, Func<Stopwatch, string> message)
        {
            var stopwatch = Stopwatch.StartNew();
            return new Scope(() => m_module.TraceInformation(context + message(stopwatch)));
        }

        /// <summary>Writes, when the returned scope is disposed, the line with "{Elapsed}" replaced by the elapsed time.</summary>
        public IDisposable TracePerformance<TContext>(TContext context, string fmt, params object[] args) where TContext : TC
        {
            string message = Format(context, fmt, args);
            return TracePerformance(null, stopwatch => message.Replace("{Elapsed}", stopwatch.Elapsed.ToString()));
        }

        private static string Format(TC context, string fmt, object[] args)
        {
            // A context given as text (such as an instance's "InstanceName=...") comes first, without format
            // items, and the format follows it.
            if (context == null && args != null && args.Length > 0 && args[0] is string format && fmt != null && fmt.IndexOf('{') < 0)
            {
                context = fmt;
                fmt = format;
                args = args.Skip(1).ToArray();
            }

            string text = args == null || args.Length == 0 ? fmt : string.Format(CultureInfo.InvariantCulture, fmt, args);
            return context == null ? text : context + text;
        }

        private sealed class Scope : IDisposable
        {
            private Action m_onDispose;

            public Scope(Action onDispose)
            {
                m_onDispose = onDispose;
            }

            public void Dispose()
            {
                System.Threading.Interlocked.Exchange(ref m_onDispose, null)?.Invoke();
            }
        }
    }
}
