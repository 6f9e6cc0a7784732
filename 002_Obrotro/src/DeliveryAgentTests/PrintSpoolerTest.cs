/*
 * Runs the PRINTSPOOLERTEST check by querying WMI twice on the local machine, once for printers
 * and once for printer drivers. Each query has its own method that builds a
 * PrintSpoolerTestResponse, sets Pass or Fail, and adds one localized message. RunPrintSpoolerTest
 * calls both, passes only when both passed, and copies their messages into a new response,
 * printers first. An exception from either query is caught inside that query's method and becomes
 * a Fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace Obrotro.DeliveryAgentTests
{
    public class PrintSpoolerTestResponse : ITestResponse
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
        /// Every message after the first is stored with two leading spaces; the constructor that
        /// takes msgs copies its input without this prefix.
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
        /// TestResult defaults to Fail until one of the checks sets it.
        /// </summary>
        public PrintSpoolerTestResponse()
        {
            m_TestName = Test.PrintSpoolerTest;
            m_TestDisplayName = "PRINTSPOOLERTEST";
            m_TestDescription = Strings.PrintSpoolerTest_Desc;
            TestResult = Result.Fail;
            m_MessageList = new List<string>();
        }

        public PrintSpoolerTestResponse(Result testRes)
        {
            m_TestName = Test.PrintSpoolerTest;
            m_TestDisplayName = "PRINTSPOOLERTEST";
            m_TestDescription = Strings.PrintSpoolerTest_Desc;
            TestResult = testRes;
            m_MessageList = new List<string>();
        }

        public PrintSpoolerTestResponse(Result testRes, IEnumerable<string> msgs)
        {
            m_TestName = Test.PrintSpoolerTest;
            m_TestDisplayName = "PRINTSPOOLERTEST";
            m_TestDescription = Strings.PrintSpoolerTest_Desc;
            TestResult = testRes;
            m_MessageList = new List<string>(msgs);
        }
    }

        public static class PrintSpoolerTest
        {
            /// <summary>
            /// Checks three outcomes in order: no printers, some printer with an empty Name, or a
            /// pass. Reaching the catch gives the generic failure text.
            /// </summary>
            static PrintSpoolerTestResponse EnumeratePrinters()
            {
                var r = new PrintSpoolerTestResponse();
                try
                {
                    var accessScope = new ManagementScope(ManagementPath.DefaultPath); accessScope.Connect();
                    var query = new ObjectQuery("Select * from Win32_Printer");
                    var pSearcher = new ManagementObjectSearcher(query);
                    var objCollection = pSearcher.Get();

                    // Count walks the query results; zero printers is a Fail with its own message.
                    if (0 == objCollection.Count)
                    {
                        r.TestResult = Result.Fail;
                        r.AddToMessageList(Strings.PrintSpoolerTest_NoPrintersFound);
                    }
                    else if (objCollection.Cast<ManagementObject>().Count(printerObj => string.IsNullOrEmpty(printerObj["Name"].ToString())) > 0)
                    {
                        // A Name that is null makes ToString throw, so that case is reported by
                        // the catch path rather than by the null-name message.
                        r.TestResult = Result.Fail;
                        r.AddToMessageList(Strings.PrintSpoolerTest_NullPrinterName);
                    }
                    else
                    {
                        r.TestResult = Result.Pass;
                        r.AddToMessageList(Strings.PrintSpoolerTest_TestPassed);
                    }
                }
                catch (Exception)
                {
                    r.TestResult = Result.Fail;
                    r.AddToMessageList(Strings.PrintSpoolerTest_TestFailed);
                }

                return r;
            }

            /// <summary>
            /// Works like EnumeratePrinters but over Win32_PrinterDriver, with driver-specific
            /// messages; any driver whose Name is empty fails the check.
            /// </summary>
            static PrintSpoolerTestResponse EnumeratePrinterDrivers()
            {
                var r = new PrintSpoolerTestResponse();
                try
                {
                    var accessScope = new ManagementScope(ManagementPath.DefaultPath); accessScope.Connect();
                    var query = new ObjectQuery("Select * from Win32_PrinterDriver");
                    var pSearcher = new ManagementObjectSearcher(query);
                    var objCollection = pSearcher.Get();

                    if (0 == objCollection.Count)
                    {
                        r.TestResult = Result.Fail;
                        r.AddToMessageList(Strings.PrintSpoolerTest_NoPrinterDriversFound);
                    }
                    else if (objCollection.Cast<ManagementObject>().Count(printerDriverObj => string.IsNullOrEmpty(printerDriverObj["Name"].ToString())) > 0)
                    {
                        r.TestResult = Result.Fail;
                        r.AddToMessageList(Strings.PrintSpoolerTest_PrinterDriverNameNull);
                    }
                    else 
                    {
                        r.TestResult = Result.Pass;
                        r.AddToMessageList(Strings.PrintSpoolerTest_EnumPrinterDriverPassed);
                    }
                }
                catch (Exception)
                {
                    r.TestResult = Result.Fail;
                    r.AddToMessageList(Strings.PrintSpoolerTest_EnumPrinterDriverFailed);
                }

                return r;
            }

            /// <summary>
            /// Both queries run every time, even when the first failed, so the combined response
            /// always carries both messages.
            /// </summary>
            public static PrintSpoolerTestResponse RunPrintSpoolerTest()
            {
                var response = new PrintSpoolerTestResponse();
                var printerResponse = EnumeratePrinters();
                var printerDriverResponse = EnumeratePrinterDrivers();

                if (Result.Pass == printerResponse.TestResult && Result.Pass == printerDriverResponse.TestResult)
                {
                    response.TestResult = Result.Pass;
                }
                else
                {
                    response.TestResult = Result.Fail;
                }

                // Copying through AddToMessageList leaves the printer message without a prefix and
                // gives the driver message two leading spaces; messages P and D become "P" and "
                // D".
                foreach (var msg in printerResponse.MessageList)
                {
                    response.AddToMessageList(msg);
                }
                foreach (var msg in printerDriverResponse.MessageList)
                {
                    response.AddToMessageList(msg);
                }

                return response;
            }
        }
}
