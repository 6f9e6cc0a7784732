namespace Obrotro.Tests.Part056
{
    using System.Collections;
    using System.IO;
    using System.Linq;
    using System.Management;
    using Microsoft.Win32;
    using Obrotro.Euem.Sems.Host;
    using Obrotro.Euem.Sems.Library.MetricsPublishing;
    using Obrotro.Euem.Sems.Plugins;
    using Obrotro.Euem.Sems.Plugins.Support;
    using Obrotro.Euem.Sems.Plugins.Wmi;
    using Obrotro.Tests.Accessors;
    using Xunit;

    [Collection("Registry")]
    public class WmiPluginTests
    {
        /// <summary>
        /// The installed plug-in, loaded by the host, sets session 31's instances from a RoundTrip and a
        /// ClientStartup event (a null or negative duration is stored as 0), read back by WQL, and fires
        /// Obrotro_Euem_Updated for each; the session's termination removes them. Installed as installutil installs the assembly (the WMI schema, then the plug-in's key); uninstalling deletes the key. The installer opens SOFTWARE
        /// read-only, so SOFTWARE\Obrotro must be there, as the product's other packages leave it.
        /// </summary>
        [Fact]
        public void EventsSetTheSessionsWmiInstances()
        {
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Obrotro").Dispose();
            var schema = new OldInstaller();
            var installer = new WmiPluginInstaller();
            schema.Install(new Hashtable());
            installer.Install(new Hashtable());
            string output;
            try
            {
                Assert.Equal(typeof(WmiPlugin).Assembly.Location, Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Euem\Plugins\WmiPlugin", "AssemblyFile", null));
                var writer = new StringWriter();
                Program.Run(new StringReader(string.Join("\n",
                    "Roundtrip SessionId=31 RoundtripTimeInMS=-5 NetworkLatencyInMS=40",
                    "ClientStartupTimes SessionId=31 Scd=1200 Cocd=300",
                    "query select RoundtripTime, NetworkLatency, FirstDrawRoundtripDuration from Obrotro_Euem_RoundTrip where SessionID = 31",
                    "query select SCD, COCD, SCCD from Obrotro_Euem_ClientStartup where sessionId = 31",
                    "SessionTermination SessionId=31",
                    "query select SessionID from Obrotro_Euem_RoundTrip where SessionID = 31")), writer);
                output = writer.ToString();
            }
            finally
            {
                installer.Uninstall(null);
                schema.Uninstall(null);
                PolicyValues.Prune(@"SOFTWARE\Obrotro\Euem\Plugins");
            }
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Euem\Plugins\WmiPlugin"));
            Assert.Equal(new[]
            {
                "Obrotro_Euem_Updated SessionId=31 UpdateType=0",
                "Obrotro_Euem_Updated SessionId=31 UpdateType=5",
                "Obrotro_Euem_RoundTrip RoundtripTime=0 NetworkLatency=40 FirstDrawRoundtripDuration=0",
                "Obrotro_Euem_ClientStartup SCD=1200 SCCD=0 COCD=300",
                "Obrotro_Euem_Updated SessionId=31 UpdateType=3"
            }, output.Trim().Split('\n').Select(l => l.Trim()));
        }

        [Fact]
        public void DisposeUnregistersTheHandlers()
        {
            var schema = new OldInstaller();
            schema.Install(new Hashtable());
            try
            {
                var publisher = new SemsMetricsPublisher();
                var plugin = new WmiPlugin();
                plugin.Initialize(publisher, null);
                plugin.Dispose();
                publisher.Raise(new SemsRoundtripEventArgs { SessionId = 32, RoundtripTimeInMS = 7 });
                Assert.Empty(new ManagementObjectSearcher(@"root\obrotro\euem", "select * from Obrotro_Euem_RoundTrip where SessionID = 32").Get().Cast<ManagementBaseObject>());
            }
            finally
            {
                schema.Uninstall(null);
            }
        }
    }
}
