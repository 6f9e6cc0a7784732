/*
 * Formats a list of test responses into a console report: a start banner, a count line, a summary
 * table with one row per test, and a detailed section per test. PrintOutput is the entry point
 * after PrintStartHeader. It counts the results, then drives the private print methods in a fixed
 * order over the same list. All text goes through one PrintString delegate chosen in the
 * constructor. The two detail layouts that need extra data cast the response to a concrete result
 * type, chosen by its TestName.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;

namespace Obrotro.DeliveryAgentTests
{
    public class ProduceOutput
    {
        readonly OutputType m_OutputType;
        /// <summary>
        /// Every piece of output passes through this delegate; the strings passed to it carry their
        /// own line breaks.
        /// </summary>
        readonly PrintString m_PrintStringDelegate;

        /// <summary>
        /// Output goes to Console.Write whatever OutputType is given; the type is only stored.
        /// </summary>
        public ProduceOutput(OutputType type)
        {
            m_OutputType = type;
            m_PrintStringDelegate = new PrintString(Console.Write);//only functionality supported is console output
        }

        /// <summary>
        /// Uses Console.WriteLine, so each string, most of which already end in a newline, is
        /// followed by one more line break than with the other constructor. For example, the
        /// summary divider prints as its own line plus an empty line.
        /// </summary>
        public ProduceOutput()
        {
            m_OutputType = OutputType.Console;//Default
            m_PrintStringDelegate = new PrintString(Console.WriteLine);//Default - Console output format
        }

        /// <summary>
        /// PrintOutput does not print this banner, so a caller that wants it calls this method
        /// first.
        /// </summary>
        public void PrintStartHeader()
        {
            m_PrintStringDelegate("\nDELIVERY AGENT TESTS\n");
            m_PrintStringDelegate("\n");
            m_PrintStringDelegate("Testing the Delivery Agent for Environmental and Configuration issues\n\n");      
        }

        /// <summary>
        /// The counts come from PrintOutput. For example, results Pass, Fail, Fail give "3 TESTS
        /// RUN, 1 PASSED, 2 FAILED, 0 REPORTED ERROR".
        /// </summary>
        void PrintHeader(int numTests, int numPassedTests, int numFailedTests, int numErrorTests)
        {
            m_PrintStringDelegate(string.Format(
                CultureInfo.CurrentCulture, "\n\nTESTS COMPLETE - {0} TESTS RUN, {1} PASSED, {2} FAILED, {3} REPORTED ERROR\n",
                numTests, numPassedTests, numFailedTests, numErrorTests));
            m_PrintStringDelegate("\n\n");
        }

        /// <summary>
        /// Prints the TEST and RESULT headings between two dividers; the rows from
        /// PrintTestResultSummary follow directly under them.
        /// </summary>
        void PrintResultsSummaryHeader()
        {
            m_PrintStringDelegate("TEST RESULTS SUMMARY\n");
            m_PrintStringDelegate("-------------------------------------------------------------------\n");
            m_PrintStringDelegate("\n");
            m_PrintStringDelegate("               TEST                         |      RESULT          \n");
            m_PrintStringDelegate("\n");
            m_PrintStringDelegate("-------------------------------------------------------------------\n");
        }

        /// <summary>
        /// Writes one table row: the display name left-aligned in at least 10 characters, then a
        /// run of spaces that differs per test before the "|", then the result. Changing a display
        /// name's length shifts where that row's separator lands. A TestName not listed here prints
        /// no row, though PrintHeader still counts it.
        /// </summary>
        void PrintTestResultSummary(ITestResponse response)
        {
            switch (response.TestName)
            {
                case Test.AdsidLookup:
                    m_PrintStringDelegate(string.Format(CultureInfo.CurrentCulture, "{0, -10}                                 |        {1, -10}\n", response.TestDisplayName, response.TestResult));
                    m_PrintStringDelegate("\n");
                    break;

                case Test.DDCDnsLookup:
                    m_PrintStringDelegate(string.Format(CultureInfo.CurrentCulture, "{0, -10}                                |        {1, -10}\n", response.TestDisplayName, response.TestResult));
                    m_PrintStringDelegate("\n");
                    break;

                case Test.PingBrokerTest:
                    m_PrintStringDelegate(string.Format(CultureInfo.CurrentCulture, "{0, -10}                              |        {1, -10}\n", response.TestDisplayName, response.TestResult));
                    m_PrintStringDelegate("\n");
                    break;

                case Test.PingVdaTest:
                    m_PrintStringDelegate(string.Format(CultureInfo.CurrentCulture, "{0, -10}                              |        {1, -10}\n", response.TestDisplayName, response.TestResult));
                    m_PrintStringDelegate("\n");
                    break;

                case Test.CheckIcaListener:
                    m_PrintStringDelegate(string.Format(CultureInfo.CurrentCulture, "{0, -10}                            |        {1, -10}\n", response.TestDisplayName, response.TestResult));
                    m_PrintStringDelegate("\n");
                    break;

                case Test.CheckDns:
                    m_PrintStringDelegate(string.Format(CultureInfo.CurrentCulture, "{0, -10}                                  |        {1, -10}\n", response.TestDisplayName, response.TestResult));
                    m_PrintStringDelegate("\n");
                    break;

                case Test.PrintSpoolerTest:
                    m_PrintStringDelegate(string.Format(CultureInfo.CurrentCulture, "{0, -10}                            |        {1, -10}\n", response.TestDisplayName, response.TestResult));
                    m_PrintStringDelegate("\n");
                    break;

                case Test.PrintManagerTest:
                    m_PrintStringDelegate(string.Format(CultureInfo.CurrentCulture, "{0, -10}                            |        {1, -10}\n", response.TestDisplayName, response.TestResult));
                    m_PrintStringDelegate("\n");
                    break;

                case Test.RdsConnectionSettingTest:
                    m_PrintStringDelegate(string.Format(CultureInfo.CurrentCulture, "{0, -10}                         |        {1, -10}\n", response.TestDisplayName, response.TestResult));
                    m_PrintStringDelegate("\n");
                    break;

                case Test.COMRegistrationTest:
                    m_PrintStringDelegate(string.Format(CultureInfo.CurrentCulture, "{0, -10}                        |        {1, -10}\n", response.TestDisplayName, response.TestResult));
                    m_PrintStringDelegate("\n");
                    break;

                case Test.EnumerateRduGroup:
                    m_PrintStringDelegate(string.Format(CultureInfo.CurrentCulture, "{0, -10}                 |        {1, -10}\n", response.TestDisplayName, response.TestResult));
                    m_PrintStringDelegate("\n");
                    break;

                case Test.VerifyVdaMsisInstalled:
                    m_PrintStringDelegate(string.Format(CultureInfo.CurrentCulture, "{0, -10}            |        {1, -10}\n", response.TestDisplayName, response.TestResult));
                    m_PrintStringDelegate("\n");
                    break;
            }
        }

        void PrintResultsSummaryFooter()
        {
            m_PrintStringDelegate("-------------------------------------------------------------------\n");
        }

        /// <summary>
        /// Opens the detail section after the summary footer, with blank lines setting it apart
        /// from the table.
        /// </summary>
        void PrintDetailedResultsHeader()
        {
            m_PrintStringDelegate("\n\n\n\n\n");
            m_PrintStringDelegate("DETAILED TEST RESULTS\n");
            m_PrintStringDelegate("----------------------\n");
        }

        /// <summary>
        /// Most tests share one layout: a title line with the display name and description, then
        /// RESULT, then DESCRIPTION. The first message sits on the DESCRIPTION line and each later
        /// one goes on its own line after three tabs. With messages "A" and "  B", this prints
        /// "DESCRIPTION  :   A" and then three tabs followed by "  B".
        /// </summary>
        void PrintDetailedTestResult(ITestResponse response)
        {
            Test name = response.TestName;
            switch (name)
            {
                case Test.AdsidLookup:
                case Test.DDCDnsLookup:
                case Test.CheckIcaListener:
                case Test.CheckDns:
                case Test.PrintSpoolerTest:
                case Test.PrintManagerTest:
                case Test.RdsConnectionSettingTest:
                case Test.COMRegistrationTest:
                case Test.PingBrokerTest:
                case Test.PingVdaTest:
                    m_PrintStringDelegate("\n\n\n");
                    m_PrintStringDelegate(string.Format(CultureInfo.CurrentCulture, "{0} - {1}\n",
                        response.TestDisplayName, response.TestDescription));
                    m_PrintStringDelegate("\n");
                    m_PrintStringDelegate("\t----------------------------------------------------------------------\n");
                    m_PrintStringDelegate(string.Format(CultureInfo.CurrentCulture, "\t RESULT       :   {0}\n\n", response.TestResult));
                    m_PrintStringDelegate("\t DESCRIPTION  :   ");
                    for (int msgIndex = 0; msgIndex < response.MessageList.Count; msgIndex++)
                    {
                        m_PrintStringDelegate((0 == msgIndex) ? string.Format(CultureInfo.CurrentCulture, "{0}\n", response.MessageList[msgIndex])
                                                            : string.Format(CultureInfo.CurrentCulture, "\t\t\t{0}\n", response.MessageList[msgIndex]));
                    }
                    m_PrintStringDelegate("\t----------------------------------------------------------------------\n");
                    break;

                case Test.EnumerateRduGroup:
                    // The cast means a response with this TestName but of any other type throws
                    // InvalidCastException here.
                    RemoteDesktopUsersGroupResult remoteDesktopUsersGroupResult = (RemoteDesktopUsersGroupResult)response;
                    m_PrintStringDelegate("\n\n\n");
                    m_PrintStringDelegate(string.Format(CultureInfo.CurrentCulture, "{0} - {1}\n",
                        remoteDesktopUsersGroupResult.TestDisplayName, remoteDesktopUsersGroupResult.TestDescription));
                    m_PrintStringDelegate("\n");
                    m_PrintStringDelegate("\t USERS\n");
                    m_PrintStringDelegate("\t----------------------------------------------------------------------\n");
                    // When the user list exists, only the users are printed, with no RESULT or
                    // DESCRIPTION block. That block appears only when ListOfUsers is null.
                    if (null != remoteDesktopUsersGroupResult.ListOfUsers)
                    {
                        foreach (var userName in remoteDesktopUsersGroupResult.ListOfUsers)
                        {
                            m_PrintStringDelegate(string.Format(CultureInfo.CurrentCulture, "\t {0}\n", userName));
                        }
                    }
                    else
                    {
                        m_PrintStringDelegate("\t----------------------------------------------------------------------\n");
                        m_PrintStringDelegate(string.Format(CultureInfo.CurrentCulture, "\t RESULT       :   {0}\n\n", response.TestResult));
                        m_PrintStringDelegate("\t DESCRIPTION  :   ");
                        if (null != response.MessageList)
                        {
                            for (int msgIndex = 0; msgIndex < response.MessageList.Count; msgIndex++)
                            {
                                m_PrintStringDelegate((0 == msgIndex) ? string.Format(CultureInfo.CurrentCulture, "{0}\n", response.MessageList[msgIndex])
                                                                    : string.Format(CultureInfo.CurrentCulture, "\t\t\t{0}\n", response.MessageList[msgIndex]));
                            }
                        }
                    }
                    // This closing rule prints in both branches, so in the null-list branch the
                    // block opens and closes with a rule.
                    m_PrintStringDelegate("\t----------------------------------------------------------------------\n");
                    break;
                case Test.VerifyVdaMsisInstalled:
                    // The same cast rule applies here, for MsiInstallationStatusResult.
                    MsiInstallationStatusResult msiVerificationResult = (MsiInstallationStatusResult)response;
                    m_PrintStringDelegate("\n\n\n");
                    m_PrintStringDelegate(string.Format(CultureInfo.CurrentCulture, "{0} - {1}\n",
                        msiVerificationResult.TestDisplayName, msiVerificationResult.TestDescription));
                    m_PrintStringDelegate("\n");
                    // A non-null version list prints a three-column table instead of RESULT and
                    // DESCRIPTION; a null list falls back to the message block.
                    if (null != msiVerificationResult.ListOfVdaMsiVersionNumbers)
                    {
                        m_PrintStringDelegate("INSTALLATION STATUS\n");
                        m_PrintStringDelegate("-------------------------------------------------------------------------------\n");
                        m_PrintStringDelegate("\n");
                        m_PrintStringDelegate("                 COMPONENT                 |    STATUS        |    VERSION     \n");
                        m_PrintStringDelegate("\n");
                        m_PrintStringDelegate("-------------------------------------------------------------------------------\n");

                        foreach (var rf in msiVerificationResult.ListOfVdaMsiVersionNumbers)
                        {
                            // Pads the component name with spaces to 43 characters to fill the
                            // first column, so a 5-character name gets 38 spaces. Names of 43
                            // characters or more are left as they are. The padded value is written
                            // back to rf.Component, so the entry itself keeps the padding.
                            var length = rf.Component.Length;
                            var count = 43 - length;

                            if (count > 0)//Setting the component string to its desired format
                            {
                                for (int i = 0; i < count; i++)
                                {
                                    rf.Component = rf.Component + " ";
                                }
                            }

                            // Pads the status text to 14 characters in the same way, so a
                            // 9-character status gets 5 spaces. Unlike the component name, only
                            // this local copy is padded.
                            var status = rf.InstallStatus.ToString();
                            length = status.Length;
                            count = 14 - length;

                            if (count > 0)//Setting the status string to its desired format
                            {
                                for (int i = 0; i < count; i++)
                                {
                                    status = status + " ";
                                }
                            }
                                    // Both padded fields are already wider than the {0, -10}
                                    // width, so that alignment only changes the version, which is
                                    // padded to 10.
                                    m_PrintStringDelegate(string.Format(CultureInfo.CurrentCulture, "{0, -10}|    {1, -10}|    {2, -10}\n", rf.Component, status, rf.VersionNumber));
                                    m_PrintStringDelegate("\n");
                        }
                        m_PrintStringDelegate("-------------------------------------------------------------------------------\n");

                    }
                    else
                    {
                            m_PrintStringDelegate("\t-----------------------------------------------------------\n");
                            m_PrintStringDelegate(string.Format(CultureInfo.CurrentCulture, "\t RESULT       :   {0}\n\n", response.TestResult));
                            m_PrintStringDelegate("\t DESCRIPTION  :   ");
                            if (null != response.MessageList)
                            {
                                for (int msgIndex = 0; msgIndex < response.MessageList.Count; msgIndex++)
                                {
                                    m_PrintStringDelegate((0 == msgIndex) ? string.Format(CultureInfo.CurrentCulture, "{0}\n", response.MessageList[msgIndex])
                                                                        : string.Format(CultureInfo.CurrentCulture, "\t\t\t{0}\n", response.MessageList[msgIndex]));
                                }
                            }
                            m_PrintStringDelegate("\t-----------------------------------------------------------\n");
                    }
                    break;
            }
        }

        /// <summary>
        /// A null list prints only "No output". An empty list still prints a header with zero
        /// counts and an empty table frame.
        /// </summary>
        public void PrintOutput(ReadOnlyCollection<ITestResponse> responseList)
        {
            if (null != responseList)
            {
                int numPassed = 0,
                    numFailed = 0,
                    numErrors = 0;
                int numTest = responseList.Count;
                foreach (var response in responseList)
                {
                    // Anything other than Pass or Fail counts as an error, so each response lands
                    // in exactly one count and the three counts add up to numTest.
                    if (Result.Pass == response.TestResult)
                    {
                        numPassed++;
                    }
                    else if (Result.Fail == response.TestResult)
                    {
                        numFailed++;
                    }
                    else
                    {
                        numErrors++;
                    }
                }
                //print summary header
                PrintHeader(numTest, numPassed, numFailed, numErrors);

                //print summary of main test results
                PrintResultsSummaryHeader();
                // The list is walked three times, once to count, once for summary rows and once
                // for details, so rows and details both appear in the list's order.
                foreach (var response in responseList)
                {
                    PrintTestResultSummary(response);
                }
                PrintResultsSummaryFooter();

                //print detailed main test results
                PrintDetailedResultsHeader();
                foreach (var response in responseList)
                {
                    PrintDetailedTestResult(response);
                }
            }
            else
            {
                m_PrintStringDelegate("No output\n");
            }
        }
    }
}
