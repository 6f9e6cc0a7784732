using System;

namespace Obrotro.HdxWebProxy
{
    /// <summary>
    /// Trace lines that are written whether or not the debug log is on (to standard error).
    /// </summary>
    public static class CdfLogger
    {
        public static void TraceError(string message)
        {
            Console.Error.WriteLine("ERROR: " + message);
        }

        public static void TraceMessage(string message)
        {
            Console.Error.WriteLine(message);
        }
    }
}
