using System.Collections.Generic;

namespace Obrotro.DeliveryAgentTests
{
    /// <summary>
    /// Runs each delivery agent test that has an implementation and prints the report. An argument names a VDA
    /// (FQDN) for the PingVda test.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var responses = new List<ITestResponse>
            {
                AdsidLookup.LookupSIDs(),
                DdcDnsLookup.LookupDDCs(),
                CheckDns.Verify(),
                CheckIcaListener.CheckListeners(),
                PrintSpoolerTest.RunPrintSpoolerTest(),
                PrintManagerTest.RunPrintManagerTest(),
                new ComRegistrationCheck().VerifyBrokerAgentIcaCOMRegistration(),
                args.Length > 0 ? PingVdaTest.PingVda(args[0]) : PingVdaTest.PingVda(),
            };
            var output = new ProduceOutput(OutputType.Console);
            output.PrintStartHeader();
            output.PrintOutput(responses.AsReadOnly());
            return 0;
        }
    }
}
