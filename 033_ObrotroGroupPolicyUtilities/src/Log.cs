/*
 * Holds the single trace module that all classes here share for entry, exit and error traces.
 */
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.GroupPolicy.Utilities
{
    public static class Log
    {
        public static TraceModule Tracer = new TraceModule("GroupPolicy_Utilities");
    }
}
