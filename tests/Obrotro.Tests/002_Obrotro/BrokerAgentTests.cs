/*
 * Checks how the broker agent reads its controller settings from the registry, and how controller
 * discovery chooses between the saved list, the registry, the directory file and the INI file. The
 * registry keys that a test writes are listed to PolicyValues.Keep, and Dispose disposes that
 * object after it deletes the saved list and the directory file and clears the environment
 * variable. The constructor creates the agent and policy keys. NewInformationManager opens those
 * keys afresh on every call, so each call sees the values written up to that point. The last test
 * runs the agent's diagnostics program in-process and checks the report it prints to the console.
 */
namespace Obrotro.Tests.Part002
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using System.Xml.Serialization;
    using Microsoft.Win32;
    using Obrotro.Fenvavel.BrokerAgent;
    using Obrotro.Fenvavel.FenvavelUtilities;
    using Obrotro.Tests.Accessors;
    using Xunit;

    /// <summary>The agent's settings and controller discovery on Mono's registry, a saved list and the directory stand-in.</summary>
    [Collection("Registry")]
    public sealed class BrokerAgentTests : IDisposable
    {
        private const string AgentKey = @"Software\Obrotro\VirtualDesktopAgent";
        private const string PolicyKey = @"Software\Policies\Obrotro\VirtualDesktopAgent";
        private const string WebSocketKey = @"SYSTEM\CurrentControlSet\Services\ObrotroBrokerAgent\WebSocket";
        /// <summary>
        /// The saved auto-updated list lives in the agent's persistent data folder; only the
        /// discovery test writes it, and File.Delete in Dispose does nothing when the file is
        /// absent.
        /// </summary>
        private readonly string savedList = Path.Combine(AgentSupportMethods.PersistentDataLocation, "SavedListOfDdcsSids.xml");
        /// <summary>
        /// GetTempFileName creates an empty file at once, so this path exists in every test, even
        /// one that never writes the directory data.
        /// </summary>
        private readonly string adFile = Path.GetTempFileName();
        /// <summary>
        /// Every key that a test below writes is named here, including the parent policy key that
        /// the runner test uses for the listener ports.
        /// </summary>
        private readonly PolicyValues keys = new PolicyValues().Keep(AgentKey, AgentKey + @"\State2", PolicyKey, @"Software\Policies\Obrotro", PolicyValues.FirewallService, WebSocketKey);
        private readonly NewFolders folders = new NewFolders(AgentSupportMethods.PersistentDataLocation);

        public BrokerAgentTests()
        {
            // Created up front so that OpenSubkey in NewInformationManager always finds both keys;
            // creating the State2 subkey also creates the agent key above it.
            Registry.LocalMachine.CreateSubKey(AgentKey + @"\State2").Dispose();
            Registry.LocalMachine.CreateSubKey(PolicyKey).Dispose();
        }

        public void Dispose()
        {
            File.Delete(savedList);
            File.Delete(adFile);
            // Setting the variable to null removes it from the process, so a later test does not
            // see this test's directory file.
            Environment.SetEnvironmentVariable("OBROTRO_AD_CONTROLLERS", null);
            keys.Dispose();
            folders.Dispose();
        }

        private static void Set(string key, string name, object value)
        {
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + key, name, value);
        }

        private static InformationManager NewInformationManager()
        {
            var registry = new Win32Registry();
            // The mode, the zero and the two empty strings fill the remaining constructor
            // arguments; the tests read only properties backed by registry values.
            return new InformationManager(registry.LocalMachine.OpenSubkey(AgentKey), registry.LocalMachine.OpenSubkey(PolicyKey),
                VdaExecutionMode.Normal, 0, string.Empty, string.Empty);
        }

        private static SiteInformation FindControllers()
        {
            List<string> bad;
            // The list of bad controllers is ignored; only the returned site is checked.
            return new SiteDiscoveryManager(NewInformationManager()).FindControllers(0, false, out bad);
        }

        /// <summary>The policy's list of DDCs and port win over the agent's own; without a port the default is 80.</summary>
        [Fact]
        public void InformationManagerReadsTheAgentSettings()
        {
            // Only the agent key has a list so far and no ControllerRegistrarPort exists anywhere,
            // so the port falls back to 80.
            Set(AgentKey, "ListOfDDCs", "agent1.invalid agent2.invalid");
            Assert.Equal("agent1.invalid agent2.invalid", NewInformationManager().HardCodedControllers);
            Assert.Equal(80, NewInformationManager().HardCodedControllerPort);

            // From here the policy and agent keys both hold a list and a port, and the expected
            // 'policy.invalid' and 8082 show the policy key winning for both.
            Set(PolicyKey, "ListOfDDCs", "policy.invalid");
            Set(AgentKey, "ControllerRegistrarPort", 8081);
            Set(PolicyKey, "ControllerRegistrarPort", 8082);
            InformationManager info = NewInformationManager();
            Assert.Equal("policy.invalid", info.HardCodedControllers);
            Assert.Equal(8082, info.HardCodedControllerPort);
        }

        /// <summary>In non-domain-joined mode the computer's SID is made from the agent's instance id.</summary>
        [Fact]
        public void NonDomainJoinedAgentHasTheSidOfItsInstanceId()
        {
            // These values go under the WebSocket service key, not the agent key, and
            // InformationManager still picks them up.
            Set(WebSocketKey, "NonDomainJoinedMode", 1);
            Set(WebSocketKey, "VdaHostId", "00000001-0002-0003-0400-000000000005");
            Assert.Equal("S-1-5-21-1-196610-4-83886080", NewInformationManager().ComputerSID);
        }

        /// <summary>
        /// FindControllers takes the saved auto-updated list first (an older-format file is read and saved again),
        /// then the registry's list, then the farm in the directory, then the INI file.
        /// </summary>
        [Fact]
        public void FindControllersTakesTheSavedListThenTheRegistryThenTheDirectoryThenTheIniFile()
        {
            Set(AgentKey, "ListOfDDCs", "reg.invalid");
            Set(AgentKey, "ControllerRegistrarPort", 8080);
            // The persistent folder may not exist yet; creating it lets the StreamWriter open the
            // file.
            Directory.CreateDirectory(Path.GetDirectoryName(savedList));
            using (var writer = new StreamWriter(savedList))
            {
                // Written in the ListOfDDcsListIfSids shape; its non-auto fields name the same
                // list and method that the registry currently holds.
                new XmlSerializer(typeof(ListOfDDcsListIfSids)).Serialize(writer, new ListOfDDcsListIfSids
                {
                    ListOfDDCs = new List<string> { "auto.invalid" },
                    ListOfSids = new List<string> { "S-1-5-21-1-2-3-1001" },
                    NonAutoListOfDDCsOrOu = "reg.invalid",
                    NonAutoListOfDDCsMethod = FarmDiscoveryMethod.RegistryBasedFarm,
                });
            }

            SiteInformation site = FindControllers();
            Assert.Equal(FarmDiscoveryMethod.AutoListOfDDCs, site.FarmDiscoveryMethod);
            Assert.Equal(new[] { "http://auto.invalid:8080/" }, site.ControllerList.Select(c => c.Address));
            Assert.Equal("S-1-5-21-1-2-3-1001", site.ListOfSids);
            // A second call still finds the auto list, so the file the first call saved again is
            // readable.
            Assert.Equal(FarmDiscoveryMethod.AutoListOfDDCs, FindControllers().FarmDiscoveryMethod);

            // Without the saved list, the registry's 'reg.invalid' is used with the same port
            // 8080.
            File.Delete(savedList);
            site = FindControllers();
            Assert.Equal(FarmDiscoveryMethod.RegistryBasedFarm, site.FarmDiscoveryMethod);
            Assert.Equal(new[] { "http://reg.invalid:8080/" }, site.ControllerList.Select(c => c.Address));

            // Each line gives a host, a SID and a registrar URL, and the URL is used as written,
            // without the registry port.
            File.WriteAllText(adFile, "ad.invalid S-1-5-21-1-2-3-1003 http://ad.invalid:80/Registrar\n");
            Environment.SetEnvironmentVariable("OBROTRO_AD_CONTROLLERS", adFile);
            // A FarmGUID is set and the registry list is deleted, which leaves the directory file
            // as the source.
            Set(PolicyKey, "FarmGUID", Guid.NewGuid().ToString());
            Registry.LocalMachine.OpenSubKey(AgentKey, true).DeleteValue("ListOfDDCs");
            site = FindControllers();
            Assert.Equal(FarmDiscoveryMethod.OuBaseFarm, site.FarmDiscoveryMethod);
            Assert.Equal(new[] { "http://ad.invalid:80/Registrar" }, site.ControllerList.Select(c => c.Address));

            // The INI file sits at a fixed path on drive c; the finally block deletes it even when
            // an assertion fails.
            File.WriteAllText(@"c:\personality.ini", "[VdaData]\nListOfDDCs=ini.invalid\nListOfSIDs=S-1-5-21-1-2-3-1004\n");
            try
            {
                // Removing FarmGUID takes the directory route away and leaves the INI list, which
                // again gets port 8080 from the agent key.
                Registry.LocalMachine.OpenSubKey(PolicyKey, true).DeleteValue("FarmGUID");
                site = FindControllers();
                Assert.Equal(FarmDiscoveryMethod.IniFileListOfDDCs, site.FarmDiscoveryMethod);
                Assert.Equal(new[] { "http://ini.invalid:8080/" }, site.ControllerList.Select(c => c.Address));
            }
            finally
            {
                File.Delete(@"c:\personality.ini");
            }
        }

        /// <summary>
        /// The runner prints the report of every test: the ICA listener passes against listeners on the policy's
        /// ports; the DDC lookup fails and names the controller that does not resolve.
        /// </summary>
        [Fact]
        public void RunnerReportsAPassAndAFail()
        {
            // 'localhost' resolves and 'ddc.invalid' does not, which gives the DNS lookup test a
            // failing controller to name.
            Set(AgentKey, "ListOfDDCs", "localhost ddc.invalid");
            // Port 0 lets the system choose free ports; these are then written into the parent
            // policy key for the runner to read.
            var ica = new TcpListener(IPAddress.Loopback, 0);
            var reliability = new TcpListener(IPAddress.Loopback, 0);
            ica.Start();
            reliability.Start();
            Set(@"Software\Policies\Obrotro", "IcaListenerPortNumber", ((IPEndPoint)ica.LocalEndpoint).Port);
            Set(@"Software\Policies\Obrotro", "SessionReliabilityPort", ((IPEndPoint)reliability.LocalEndpoint).Port);
            // Accepts one connection on the ICA port, writes six bytes and holds the connection
            // for a second; as a background thread it does not keep the test process alive.
            new Thread(() =>
            {
                using (TcpClient client = ica.AcceptTcpClient())
                {
                    client.GetStream().Write(new byte[] { 0x7f, 0x7f, (byte)'I', (byte)'C', (byte)'A', 0 }, 0, 6);
                    Thread.Sleep(1000);
                }
            }) { IsBackground = true }.Start();
            TextWriter console = Console.Out;
            var output = new StringWriter();
            try
            {
                // The report is captured from Console.Out; the finally block restores the console
                // and stops both listeners even when Main throws.
                Console.SetOut(output);
                Obrotro.DeliveryAgentTests.Program.Main(new string[0]);
            }
            finally
            {
                Console.SetOut(console);
                ica.Stop();
                reliability.Stop();
            }

            string report = output.ToString();
            // The report lists each test's name and result separated by a bar, and the failure
            // detail names the host that did not resolve.
            Assert.Contains("TESTS COMPLETE - 8 TESTS RUN,", report);
            Assert.Matches(@"CHECKICALISTENER\s+\|\s+Pass", report);
            Assert.Matches(@"DDCDNSLOOKUP\s+\|\s+Fail", report);
            Assert.Matches(@"DdcDnsLookup_TestFailedLookupUnsuccessful\s+ddc.invalid", report);
        }
    }
}
