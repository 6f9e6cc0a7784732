namespace Obrotro.Cam.ImageAnalysis.Internal
{
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using Obrotro.Diagnostics;

    /// <summary>
    /// Provides convenience trace methods.
    /// </summary>
    internal static class LocalTrace
    {
        /// <summary>
        /// One trace instance for the whole module, created on first use of this class.
        /// </summary>
        private static readonly Trace TraceInstance = new Trace(typeof(LocalTraceModule));

        /// <summary>
        /// Writes a trace message.
        /// </summary>
        /// <param name="format">The message format.</param>
        /// <param name="args">The message arguments.</param>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static void Write(string format, params object[] args)
        {
            var formattedMessage = Format(format, args);
            TraceInstance.TraceMsg(formattedMessage);
        }

        /// <summary>
        /// Writes an error trace message.
        /// </summary>
        /// <param name="format">The message format.</param>
        /// <param name="args">The message arguments.</param>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static void WriteError(string format, params object[] args)
        {
            var formattedMessage = Format(format, args);
            TraceInstance.TraceErr(formattedMessage);
        }
        
        /// <summary>
        /// Formats the specified message.
        /// </summary>
        /// <param name="format">The message format.</param>
        /// <param name="args">The message arguments.</param>
        /// <returns>The formatted message.</returns>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        private static string Format(string format, params object[] args)
        {
            // Without arguments the format is returned verbatim, so messages containing braces are
            // not parsed as format items and cannot throw.
            return (args == null) || (args.Length == 0) ? format : string.Format(CultureInfo.CurrentCulture, format, args);
        }

        /// <summary>
        /// Provides tracing module definition.
        /// </summary>
        [TracingModule("ImageAnalysis", "3953FE43-2148-4767-913F-AE88F29F182D")]
        private sealed class LocalTraceModule : TraceModule
        {
        }
    }
}
