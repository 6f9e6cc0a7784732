/*
 * Checks that a line traced through Cdf.Trace in the UPM WMI module reaches a System.Diagnostics
 * trace listener, with the "UPM_WMI: " prefix and the format arguments filled in.
 */
using System.Diagnostics;
using System.IO;
using Obrotro.UPM.Wmi;
using Xunit;

namespace Obrotro.Tests.Diagnostics
{
    public class TraceTests
    {
        [Fact]
        public void ALineTracedByAPartsModuleReachesAListener()
        {
            var text = new StringWriter();
            var listener = new TextWriterTraceListener(text);
            System.Diagnostics.Trace.Listeners.Add(listener);
            try
            {
                Cdf.Trace.TraceErr("reset of {0} failed", "S-1-5-21-1");
            }
            finally
            {
                // The listener is global, so it is removed even on failure to keep other tests'
                // trace output out of this writer.
                System.Diagnostics.Trace.Listeners.Remove(listener);
            }

            Assert.Contains("UPM_WMI: reset of S-1-5-21-1 failed", text.ToString());
        }
    }
}
