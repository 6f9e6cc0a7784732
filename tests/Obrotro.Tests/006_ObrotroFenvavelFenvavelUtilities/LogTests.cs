namespace Obrotro.Tests.Part006
{
    using System.IO;
    using Obrotro.Diagnostics;
    using Obrotro.Fenvavel.FenvavelUtilities;
    using Xunit;

    [Collection("Registry")] // with 002, whose broker agent writes through the same static Log
    public class LogTests
    {
        /// <summary>
        /// The file log writes the formatted lines of the modules it is given, up to its level: messages and errors
        /// at Info, not the Verbose entry/exit lines, nor other modules' lines.
        /// </summary>
        [Fact]
        public void FileLogKeepsItsModulesUpToItsLevel()
        {
            string file = Path.GetTempFileName();
            Log.StartFileLogging(Trace.SeverityLevel.Info, file, true, new[] { "Broker*" });
            Log.TraceMsg(new LogSourceModule("BrokerAgentTest"), "hello {0}", 1);
            Log.TraceErr(new LogSourceModule("BrokerAgentTest"), "failed {0}", 2);
            Log.TraceEntryExit(new LogSourceModule("BrokerAgentTest"), "entry");
            Log.TraceMsg(new LogSourceModule("Other"), "other");
            Log.StopFileLogging();

            string[] lines = File.ReadAllLines(file);
            File.Delete(file);
            Assert.Equal(2, lines.Length);
            Assert.EndsWith(": BrokerAgentTest:hello 1", lines[0]);
            Assert.EndsWith(": BrokerAgentTest:failed 2", lines[1]);
        }
    }
}
