/*
 * Runs the PRINTMANAGERTEST check by combining a state check on the print manager service with a
 * WMI query over installed printers. RunPrintManagerTest calls both private checks, passes only if
 * both passed, and merges their messages in order into a new PrintManagerTestResponse. Each check
 * builds its own response and catches its own exceptions, so a failure becomes a Fail message
 * rather than an exception for the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.ServiceProcess;

namespace Obrotro.DeliveryAgentTests
{
    public class PrintManagerTestResponse : ITestResponse
    {
        readonly Test m_TestName;
        readonly string m_TestDisplayName;
        readonly string m_TestDescription;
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
        /// Later messages get two leading spaces, one more than the DDC response uses; adding "a"
        /// then "b" stores "a" and "  b".
        /// </summary>
        public void AddToMessageList(string messageToAdd)
        {
            if (m_MessageList.Count > 0)
            {
                messageToAdd = "  " + messageToAdd;
            }
            m_MessageList.Add(messageToAdd);
        }

        /// <summary>
        /// TestResult starts at Fail; the checks below overwrite it on each of their paths.
        /// </summary>
        public PrintManagerTestResponse()
        {
            m_TestName = Test.PrintManagerTest;
            m_TestDisplayName = "PRINTMANAGERTEST";
            m_TestDescription = Strings.PrintManagerTest_Desc;
            TestResult = Result.Fail;
            m_MessageList = new List<string>();
        }

        public PrintManagerTestResponse(Result testRes)
        {
            m_TestName = Test.PrintManagerTest;
            m_TestDisplayName = "PRINTMANAGERTEST";
            m_TestDescription = Strings.PrintManagerTest_Desc;
            TestResult = testRes;
            m_MessageList = new List<string>();
        }

        public PrintManagerTestResponse(Result testRes, IEnumerable<string> msgs)
        {
            m_TestName = Test.PrintManagerTest;
            m_TestDisplayName = "PRINTMANAGERTEST";
            m_TestDescription = Strings.PrintManagerTest_Desc;
            TestResult = testRes;
            m_MessageList = new List<string>(msgs);
        }
    }

        public static class PrintManagerTest
        {
            /// <summary>
            /// Pass only when the service reports Running; any other state, such as stopped, paused
            /// or pending, gives Fail. Each path adds exactly one message.
            /// </summary>
            static PrintManagerTestResponse IsCpsServiceRunning()
            {
                var r = new PrintManagerTestResponse();
                try
                {
                    var service = new ServiceController("Obrotro Print Manager Service");
                    if (ServiceControllerStatus.Running != service.Status)
                    {
                        r.TestResult = Result.Fail;
                        r.AddToMessageList("Obrotro Print Manager Service not in running state");
                    }
                    else
                    {
                        r.TestResult = Result.Pass;
                        r.AddToMessageList("Obrotro Print Manager Service installed running");
                    }
                }
                catch (ArgumentException)
                {
                    // ArgumentException is reported as "not installed". Any other exception,
                    // caught next, gets a message that also allows for the service not being
                    // accessible.
                    r.TestResult = Result.Fail;
                    r.AddToMessageList("Obrotro Print Manager Service not installed");
                }
                catch (Exception)
                {
                    r.TestResult = Result.Fail;
                    r.AddToMessageList("Obrotro Print Manager Service not installed or could not be accessed");
                }

                return r;
            }

            static PrintManagerTestResponse EnumeratePrinters()
            {
                var r = new PrintManagerTestResponse();
                try
                {
                    var accessScope = new ManagementScope(ManagementPath.DefaultPath); accessScope.Connect();
                    var query = new ObjectQuery("Select * from Win32_Printer");
                    var pSearcher = new ManagementObjectSearcher(query);
                    var objCollection = pSearcher.Get();

                    // An empty result set is a Fail on its own, before any printer name is read.
                    if (0 == objCollection.Count)
                    {
                        r.TestResult = Result.Fail;
                        r.AddToMessageList("No printers found");
                    }
                    else if (objCollection.Cast<ManagementObject>().Count(printerObj => string.IsNullOrEmpty(printerObj["Name"].ToString())) > 0)
                    {
                        // Fails when any printer's Name converts to an empty string. A Name that
                        // is null throws from ToString instead, and ends in the catch below with
                        // the general failure message.
                        r.TestResult = Result.Fail;
                        r.AddToMessageList("Printer name is null");
                    }
                    else
                    {
                        r.TestResult = Result.Pass;
                        r.AddToMessageList("Enumerating printers succeeded");
                    }
                }
                catch (Exception)
                {
                    r.TestResult = Result.Fail;
                    r.AddToMessageList("Enumerating printers failed");
                }
                return r;
            }

            /// <summary>
            /// Both checks always run before the result is decided, because each is called up front
            /// rather than inside the condition.
            /// </summary>
            public static PrintManagerTestResponse RunPrintManagerTest()
            {
                var response = new PrintManagerTestResponse();
                var cpsServiceResponse = IsCpsServiceRunning();
                var printerResponse = EnumeratePrinters();

                if (Result.Pass == cpsServiceResponse.TestResult && Result.Pass == printerResponse.TestResult)
                {
                    response.TestResult = Result.Pass;
                }
                else
                {
                    response.TestResult = Result.Fail;
                }

                // Messages are re-added through AddToMessageList, so the first copied message has
                // no prefix and each later one gets two spaces. Each check adds one message, so
                // the result is the service message followed by "  " plus the printer message.
                foreach (var msg in cpsServiceResponse.MessageList)
                {
                    response.AddToMessageList(msg);
                }
                foreach (var msg in printerResponse.MessageList)
                {
                    response.AddToMessageList(msg);
                }

                return response;
            }
        }
}
