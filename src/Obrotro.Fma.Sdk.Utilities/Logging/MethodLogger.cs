using System;

namespace Obrotro.Fma.Sdk.Utilities.Logging
{
    /// <summary>Traces the entry to a method when made and the exit when disposed.</summary>
    public sealed class MethodLogger : IDisposable
    {
        private readonly string name;

        public MethodLogger(string name)
        {
            this.name = name;
            Log.TraceEntryExit("Enter: " + name);
        }

        /// <summary>The log written to; the base log of <see cref="Utilities.Log"/> until set.</summary>
        public static IFmaLog Source { get; set; }

        private static IFmaLog Log
        {
            get { return Source ?? Utilities.Log.BaseFmaLog; }
        }

        public void Dispose()
        {
            Log.TraceEntryExit("Exit: " + name);
        }
    }
}
