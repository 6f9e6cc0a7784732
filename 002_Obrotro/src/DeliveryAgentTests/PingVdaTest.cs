using System.Collections.Generic;

namespace Obrotro.DeliveryAgentTests
{
    /// <summary>
    /// Contains the method which has the logic for the PingVDA test
    /// </summary>
    public static class PingVdaTest
    {
        /// <summary>
        /// Method containing the logic of the PingVDA test
        /// </summary>
        public static PingVdaTestResponse PingVda()
        {           
            // This overload tests nothing and always returns a default Fail response with no
            // messages.
            return new PingVdaTestResponse();
        }

        /// <summary>
        /// Method containing the logic of the PingVDA test
        /// </summary>
        public static PingVdaTestResponse PingVda(string vdaFqdnToPing)
        {
            List<string> testMessages = new List<string>();
            Result testResult = Result.Pass;
            testMessages.Add(Strings.PingVdaTest_Message);

            string errMsg;
            // Probes port 80 with the agent's query service path. Any result other than
            // TargetFound fails the test.
            TestAddressResult pingRes = PingSupport.TestAddress(vdaFqdnToPing, 80, "/Obrotro/VirtualDesktopAgent/IQueryAgent", TestTargetType.Vda, out errMsg);
            // The entry is indented by two spaces so it reads as a sub-item under the header
            // message.
            testMessages.Add("  " + vdaFqdnToPing + ": " + PingSupport.ConvertTestPingResultToLocalizedString(pingRes));
            if (pingRes != TestAddressResult.TargetFound)
                testResult = Result.Fail;

            return new PingVdaTestResponse(testResult, testMessages);
        }
    }
}
