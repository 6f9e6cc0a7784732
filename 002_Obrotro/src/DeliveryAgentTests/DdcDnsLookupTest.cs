/*
 * Resolves the controllers configured for this machine and reports the outcome as a DDCDNSLOOKUP
 * test response. GetDdcLists reads the agent's settings and policy registry keys and runs
 * controller discovery over them. It hands back both the resolved host entries and the names that
 * failed. LookupDDCs turns those two lists into Fail or Pass, with one message per controller,
 * inside a DdcDnsLookupResponse.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using Obrotro.Fenvavel.BrokerAgent;
using Obrotro.Fenvavel.FenvavelUtilities;

namespace Obrotro.DeliveryAgentTests
{
    public class DdcDnsLookupResponse : ITestResponse
    {
        readonly Test m_TestName;
        readonly string m_TestDisplayName;
        readonly string m_TestDescription;
        /// <summary>
        /// Holds messages in the order they were added. MessageList returns a read-only view over
        /// this same list, so later additions show through a view taken earlier.
        /// </summary>
        readonly List<string> m_MessageList;
        public Test TestName
        {
            get { return m_TestName; }
        }
        public string TestDisplayName
        {
            get { return m_TestDisplayName; }
        }
        public string TestDescription
        {
            get { return m_TestDescription; }
        }
        public Result TestResult { get; set; }
        public System.Collections.ObjectModel.ReadOnlyCollection<string> MessageList
        {
            get { return m_MessageList.AsReadOnly(); }
        }

        /// <summary>
        /// Every message after the first gets one leading space, so adding "a" then "b" stores "a"
        /// and " b". The constructor that takes msgs copies them as they are, without this prefix.
        /// </summary>
        public void AddToMessageList(string messageToAdd)
        {
            if (m_MessageList.Count > 0)
            {
                messageToAdd = " " + messageToAdd;
            }
            m_MessageList.Add(messageToAdd);
        }

        /// <summary>
        /// TestResult stays at Fail until a caller sets it.
        /// </summary>
        public DdcDnsLookupResponse()
        {
            m_TestName = Test.DDCDnsLookup;
            m_TestDisplayName = "DDCDNSLOOKUP";
            m_TestDescription = Strings.DDCDnsLookup_Desc;
            TestResult = Result.Fail;
            m_MessageList = new List<string>();
        }

        public DdcDnsLookupResponse(Result testRes)
        {
            m_TestName = Test.DDCDnsLookup;
            m_TestDisplayName = "DDCDNSLOOKUP";
            m_TestDescription = Strings.DDCDnsLookup_Desc;
            TestResult = testRes;
            m_MessageList = new List<string>();
        }

        public DdcDnsLookupResponse(Result testRes, IEnumerable<string> msgs)
        {
            m_TestName = Test.DDCDnsLookup;
            m_TestDisplayName = "DDCDNSLOOKUP";
            m_TestDescription = Strings.DDCDnsLookup_Desc;
            TestResult = testRes;
            m_MessageList = new List<string>(msgs);
        }
    }

    public static class DdcDnsLookup
    {
        const int MinRetryLowerBoundInSeconds = 7;
        const int MinRetryUpperBoundInSeconds = 10;

        public static DdcDnsLookupResponse LookupDDCs()
        {
            DdcDnsLookupResponse response;
            List<RegistrarHostEntry> ddcListWithIPs;
            List<string> badControllers;

            GetDdcLists(out ddcListWithIPs, out badControllers);

            // Any unresolved controller fails the whole test, even when others resolved, and the
            // resolved ones are then not listed. With bad controllers x and y, the messages are
            // the failure text, " x" and " y".
            if (badControllers != null && badControllers.Count > 0)
            {
                response = new DdcDnsLookupResponse(Result.Fail);
                response.AddToMessageList(Strings.DdcDnsLookup_TestFailedLookupUnsuccessful);
                foreach (var badCntrl in badControllers)
                {
                    response.AddToMessageList(badCntrl);
                }
            }
            else if (ddcListWithIPs.Count == 0)
            {
                // Reached when discovery reports no bad names and also no resolved entries; this
                // case is also a Fail.
                response = new DdcDnsLookupResponse(Result.Fail);
                response.AddToMessageList(Strings.DdcDnsLookup_NoDDCsFound);
            }
            else
            {
                response = new DdcDnsLookupResponse(Result.Pass);
                response.AddToMessageList(Strings.DdcDnsLookup_TestPassed1);
                foreach (var entry in ddcListWithIPs)
                {
                    // Each resolved controller adds one formatted line built from its host name
                    // and IP address, in the order the discovery dictionary yields its values.
                    response.AddToMessageList(
                        string.Format(CultureInfo.CurrentCulture, 
                                        Strings.DdcDnsLookup_TestPassed2,
                                        entry.HostName,
                                        entry.IPAddress
                                     ));
                }
            }

            return response;
        }

        /// <summary>
        /// Both out lists come from one discovery pass. ddcList is always a new list, while
        /// badControllers is whatever FindControllers returns, which LookupDDCs checks for null.
        /// </summary>
        public static void GetDdcLists(out List<RegistrarHostEntry> ddcList, out List<string> badControllers)
        {
            var localMachineRegistry = new Win32Registry();
            var vdaRegistry = localMachineRegistry.LocalMachine.OpenSubkey("Software\\Obrotro\\VirtualDesktopAgent");
            var vdaPolicyRegistry = localMachineRegistry.LocalMachine.OpenSubkey("Software\\Policies\\Obrotro\\VirtualDesktopAgent");
            // Builds the information source from the settings key and the policy key in Normal
            // execution mode; the zero and empty-string arguments are passed as given.
            var informationManager = new InformationManager(vdaRegistry, vdaPolicyRegistry, VdaExecutionMode.Normal, 0, string.Empty, string.Empty);
            var siteDiscoveryManager = new SiteDiscoveryManager(informationManager);
            siteDiscoveryManager.FindControllers(0, false, out badControllers);
            // Copies the discovered entries into a new list, one per key of the endpoint-address
            // dictionary, so changes to that dictionary afterwards do not change this list.
            ddcList = new List<RegistrarHostEntry>(siteDiscoveryManager.HostEntryByEndPointAddressDictionary.Values);
        }
    }
}
