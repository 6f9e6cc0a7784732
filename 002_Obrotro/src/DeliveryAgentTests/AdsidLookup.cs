/*
 * Runs a diagnostic that discovers controllers through the agent's site discovery, collects the
 * security identifiers of the discovered hosts, and checks that each one translates to a Windows
 * account name. The agent settings key and the policy key feed an information manager. That
 * manager configures both the discovery manager and the retry interval passed to controller
 * discovery. The outcome is an AdsidLookupResponse holding Pass or Fail and one message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using Obrotro.Fenvavel.BrokerAgent;
using Obrotro.Fenvavel.FenvavelUtilities;
using IRegistryKey = Obrotro.Fma.Sdk.Registry.IRegistryKey;
using IRetryAlgorithm = Obrotro.Fma.Sdk.Utilities.IRetryAlgorithm;

namespace Obrotro.DeliveryAgentTests
{
    /// <summary>
    /// Contains the method which has the logic for the ADSIDLookup test
    /// </summary>
    public static class AdsidLookup
    {
        /// <summary>
        /// Bounds in seconds for the retry algorithm; they are multiplied by 1000 below, so 7 and
        /// 10 become 7000 and 10000 milliseconds.
        /// </summary>
        private const int MinRetryLowerBoundInSeconds = 7;
        private const int MinRetryUpperBoundInSeconds = 10;
        /// <summary>
        /// Method containing the logic of the ADSIDLookup test
        /// </summary>
        public static AdsidLookupResponse LookupSIDs()
        {
            IRegistryKey agentLocalKey = new Win32Registry().LocalMachine.OpenSubkey("Software\\Obrotro\\VirtualDesktopAgent");
            AdsidLookupResponse response;
            IRegistryKey policyKey = new Win32Registry().LocalMachine.OpenSubkey("Software\\Policies\\Obrotro\\VirtualDesktopAgent");
            IInformationManager infoManager = new InformationManager(agentLocalKey, policyKey, VdaExecutionMode.Normal, 0,
                                                                                  string.Empty, string.Empty);
            SiteDiscoveryManager sdMgr = new SiteDiscoveryManager(infoManager);

            // The interval given to discovery is the timeout the exponential algorithm returns
            // when called with null. Its upper limit is the registration retry period, also
            // converted from seconds to milliseconds.
            int Interval = ((IRetryAlgorithm)new SimpleBinaryExponentialRetryAlgorithm( MinRetryLowerBoundInSeconds * 1000,
                                                                               MinRetryUpperBoundInSeconds * 1000,
                                                                               infoManager.MaxRegistrationRetryPeriodInSeconds * 1000)).NextRetryTimeout(null);

            List<string> listOfWarnings;
            // FindControllers fills HostEntryByEndPointAddressDictionary, which the next step
            // reads, so this call must come first.
            sdMgr.FindControllers(Interval, false,  out listOfWarnings);
            // One SID per discovered endpoint entry; entries that share a SID each contribute a
            // copy.
            var rrSidList = sdMgr.HostEntryByEndPointAddressDictionary.Values.Select(rHe => rHe.Sid).ToList();
            
            //Code to validate the SID for:
            //1) Machine Account
            //2) Farm Members still valid in site
            //            
            if (rrSidList.Count != 0)
            {
                int successfulConversions = 0;
                int unsuccessfulConversions = 0;

                //loop to validate all SID from MREx Allow List i.e Machine a/c + FarmMemberMachines
                foreach (SecurityIdentifier sid in rrSidList)
                {
                    // Translate throws when a SID cannot be mapped to an account. Each failure is
                    // counted and the loop goes on, so one bad SID does not stop the rest being
                    // checked.
                    try
                    {
                        sid.Translate(typeof(NTAccount));
                        successfulConversions++;
                    }
                    catch (Exception)
                    {
                        unsuccessfulConversions++;
                    }
                }

                // Pass needs every SID to translate. For example, with three SIDs where two
                // translate and one throws, the counts are 2 and 1, and the result is Fail with
                // the unsuccessful-SIDs message.
                if (unsuccessfulConversions == 0 && successfulConversions > 0)
                {
                    response = new AdsidLookupResponse(Result.Pass);
                    response.AddToMessageList(Strings.ADSIDLookup_TestPassed1);
                }
                else if (unsuccessfulConversions != 0)
                {
                    response = new AdsidLookupResponse(Result.Fail);
                    response.AddToMessageList(Strings.ADSIDLookup_TestFailedUnsuccessfulSIDs);
                }
                else
                {
                    response = new AdsidLookupResponse(Result.Fail);
                    response.AddToMessageList(Strings.ADSIDLookup_TestFailedNoSuccessfulSIDs);
                }
            }
            else
            {
                // Discovery found no hosts, so there are no SIDs to check, and the test fails.
                response = new AdsidLookupResponse(Result.Fail);
                response.AddToMessageList(Strings.ADSIDLookup_NoSIDsFound);
            }

            return response;
        }
    }
}
