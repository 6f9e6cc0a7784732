namespace Obrotro.DeliveryAgentTests
{
    using System.Globalization;
    using System.Resources;

    /// <summary>The tests' texts, from Strings.resx (each text is its own name here).</summary>
    internal static class Strings
    {
        private static readonly ResourceManager ResourceManager = new ResourceManager("Obrotro.DeliveryAgentTests.Strings", typeof(Strings).Assembly);

        internal static CultureInfo Culture { get; set; }

        internal static string ADSIDLookup_Desc
        {
            get { return ResourceManager.GetString("ADSIDLookup_Desc", Culture); }
        }

        internal static string ADSIDLookup_NoSIDsFound
        {
            get { return ResourceManager.GetString("ADSIDLookup_NoSIDsFound", Culture); }
        }

        internal static string ADSIDLookup_TestFailedNoSuccessfulSIDs
        {
            get { return ResourceManager.GetString("ADSIDLookup_TestFailedNoSuccessfulSIDs", Culture); }
        }

        internal static string ADSIDLookup_TestFailedUnsuccessfulSIDs
        {
            get { return ResourceManager.GetString("ADSIDLookup_TestFailedUnsuccessfulSIDs", Culture); }
        }

        internal static string ADSIDLookup_TestPassed1
        {
            get { return ResourceManager.GetString("ADSIDLookup_TestPassed1", Culture); }
        }

        internal static string COMRegistrationCheck_AgentToStackCOMNotRegistered
        {
            get { return ResourceManager.GetString("COMRegistrationCheck_AgentToStackCOMNotRegistered", Culture); }
        }

        internal static string COMRegistrationCheck_Fail
        {
            get { return ResourceManager.GetString("COMRegistrationCheck_Fail", Culture); }
        }

        internal static string COMRegistrationCheck_Pass1
        {
            get { return ResourceManager.GetString("COMRegistrationCheck_Pass1", Culture); }
        }

        internal static string COMRegistrationCheck_Pass2
        {
            get { return ResourceManager.GetString("COMRegistrationCheck_Pass2", Culture); }
        }

        internal static string COMRegistrationCheck_StackToAgentCOMNotRegistered
        {
            get { return ResourceManager.GetString("COMRegistrationCheck_StackToAgentCOMNotRegistered", Culture); }
        }

        internal static string COMRegistrationCheck_TestDescription
        {
            get { return ResourceManager.GetString("COMRegistrationCheck_TestDescription", Culture); }
        }

        internal static string COMRegistrationCheck_TestName
        {
            get { return ResourceManager.GetString("COMRegistrationCheck_TestName", Culture); }
        }

        internal static string CheckDns_DNSLookupFailedMessage
        {
            get { return ResourceManager.GetString("CheckDns_DNSLookupFailedMessage", Culture); }
        }

        internal static string CheckDns_Desc
        {
            get { return ResourceManager.GetString("CheckDns_Desc", Culture); }
        }

        internal static string CheckDns_IPv4TestFailedMessage
        {
            get { return ResourceManager.GetString("CheckDns_IPv4TestFailedMessage", Culture); }
        }

        internal static string CheckDns_IPv4TestPassedMessage
        {
            get { return ResourceManager.GetString("CheckDns_IPv4TestPassedMessage", Culture); }
        }

        internal static string CheckDns_IPv6TestFailedMessage
        {
            get { return ResourceManager.GetString("CheckDns_IPv6TestFailedMessage", Culture); }
        }

        internal static string CheckDns_IPv6TestPassedMessage2
        {
            get { return ResourceManager.GetString("CheckDns_IPv6TestPassedMessage2", Culture); }
        }

        internal static string CheckDns_InvalidIPAddressMessage
        {
            get { return ResourceManager.GetString("CheckDns_InvalidIPAddressMessage", Culture); }
        }

        internal static string CheckIcaListener_Desc
        {
            get { return ResourceManager.GetString("CheckIcaListener_Desc", Culture); }
        }

        internal static string CheckIcaListener_IcaListenerPortTestPassed
        {
            get { return ResourceManager.GetString("CheckIcaListener_IcaListenerPortTestPassed", Culture); }
        }

        internal static string CheckIcaListener_IcaPortClosed
        {
            get { return ResourceManager.GetString("CheckIcaListener_IcaPortClosed", Culture); }
        }

        internal static string CheckIcaListener_SessionReliabilityPortClosed
        {
            get { return ResourceManager.GetString("CheckIcaListener_SessionReliabilityPortClosed", Culture); }
        }

        internal static string CheckIcaListener_SessionReliabilityPortTestPassed
        {
            get { return ResourceManager.GetString("CheckIcaListener_SessionReliabilityPortTestPassed", Culture); }
        }

        internal static string CheckIcaListener_TestFailedIncorrectDataFromServer
        {
            get { return ResourceManager.GetString("CheckIcaListener_TestFailedIncorrectDataFromServer", Culture); }
        }

        internal static string DDCDnsLookup_Desc
        {
            get { return ResourceManager.GetString("DDCDnsLookup_Desc", Culture); }
        }

        internal static string DdcDnsLookup_NoDDCsFound
        {
            get { return ResourceManager.GetString("DdcDnsLookup_NoDDCsFound", Culture); }
        }

        internal static string DdcDnsLookup_TestFailedLookupUnsuccessful
        {
            get { return ResourceManager.GetString("DdcDnsLookup_TestFailedLookupUnsuccessful", Culture); }
        }

        internal static string DdcDnsLookup_TestPassed1
        {
            get { return ResourceManager.GetString("DdcDnsLookup_TestPassed1", Culture); }
        }

        internal static string DdcDnsLookup_TestPassed2
        {
            get { return ResourceManager.GetString("DdcDnsLookup_TestPassed2", Culture); }
        }

        internal static string InvalidDomainName
        {
            get { return ResourceManager.GetString("InvalidDomainName", Culture); }
        }

        internal static string PingVdaTest_Desc
        {
            get { return ResourceManager.GetString("PingVdaTest_Desc", Culture); }
        }

        internal static string PingVdaTest_Message
        {
            get { return ResourceManager.GetString("PingVdaTest_Message", Culture); }
        }

        internal static string PrintManagerTest_Desc
        {
            get { return ResourceManager.GetString("PrintManagerTest_Desc", Culture); }
        }

        internal static string PrintSpoolerTest_Desc
        {
            get { return ResourceManager.GetString("PrintSpoolerTest_Desc", Culture); }
        }

        internal static string PrintSpoolerTest_EnumPrinterDriverFailed
        {
            get { return ResourceManager.GetString("PrintSpoolerTest_EnumPrinterDriverFailed", Culture); }
        }

        internal static string PrintSpoolerTest_EnumPrinterDriverPassed
        {
            get { return ResourceManager.GetString("PrintSpoolerTest_EnumPrinterDriverPassed", Culture); }
        }

        internal static string PrintSpoolerTest_NoPrinterDriversFound
        {
            get { return ResourceManager.GetString("PrintSpoolerTest_NoPrinterDriversFound", Culture); }
        }

        internal static string PrintSpoolerTest_NoPrintersFound
        {
            get { return ResourceManager.GetString("PrintSpoolerTest_NoPrintersFound", Culture); }
        }

        internal static string PrintSpoolerTest_NullPrinterName
        {
            get { return ResourceManager.GetString("PrintSpoolerTest_NullPrinterName", Culture); }
        }

        internal static string PrintSpoolerTest_PrinterDriverNameNull
        {
            get { return ResourceManager.GetString("PrintSpoolerTest_PrinterDriverNameNull", Culture); }
        }

        internal static string PrintSpoolerTest_TestFailed
        {
            get { return ResourceManager.GetString("PrintSpoolerTest_TestFailed", Culture); }
        }

        internal static string PrintSpoolerTest_TestPassed
        {
            get { return ResourceManager.GetString("PrintSpoolerTest_TestPassed", Culture); }
        }

        internal static string TestAddressErrorAddressEmpty
        {
            get { return ResourceManager.GetString("TestAddressErrorAddressEmpty", Culture); }
        }

        internal static string TestAddressErrorAddressNotFound
        {
            get { return ResourceManager.GetString("TestAddressErrorAddressNotFound", Culture); }
        }

        internal static string TestAddressErrorCommunicationError
        {
            get { return ResourceManager.GetString("TestAddressErrorCommunicationError", Culture); }
        }

        internal static string TestAddressErrorDNSError
        {
            get { return ResourceManager.GetString("TestAddressErrorDNSError", Culture); }
        }

        internal static string TestAddressErrorIPAddressNotAllowed
        {
            get { return ResourceManager.GetString("TestAddressErrorIPAddressNotAllowed", Culture); }
        }

        internal static string TestAddressErrorInvalidIPAddress
        {
            get { return ResourceManager.GetString("TestAddressErrorInvalidIPAddress", Culture); }
        }

        internal static string TestAddressErrorInvalidResponse
        {
            get { return ResourceManager.GetString("TestAddressErrorInvalidResponse", Culture); }
        }

        internal static string TestAddressErrorUnableToOpenConnection
        {
            get { return ResourceManager.GetString("TestAddressErrorUnableToOpenConnection", Culture); }
        }

        internal static string TestAddressErrorUnexpectedError
        {
            get { return ResourceManager.GetString("TestAddressErrorUnexpectedError", Culture); }
        }

        internal static string TestAddressResult_IPAddress
        {
            get { return ResourceManager.GetString("TestAddressResult_IPAddress", Culture); }
        }

        internal static string TestAddressResult_InvalidDomainName
        {
            get { return ResourceManager.GetString("TestAddressResult_InvalidDomainName", Culture); }
        }

        internal static string TestAddressResult_NotTheTarget
        {
            get { return ResourceManager.GetString("TestAddressResult_NotTheTarget", Culture); }
        }

        internal static string TestAddressResult_TargetFound
        {
            get { return ResourceManager.GetString("TestAddressResult_TargetFound", Culture); }
        }

        internal static string TestAddressResult_Timeout
        {
            get { return ResourceManager.GetString("TestAddressResult_Timeout", Culture); }
        }

        internal static string TestAddressResult_UnknownError
        {
            get { return ResourceManager.GetString("TestAddressResult_UnknownError", Culture); }
        }

        internal static string TestAddressResult_UnknownTarget
        {
            get { return ResourceManager.GetString("TestAddressResult_UnknownTarget", Culture); }
        }

        internal static string TestErrorNameTooLong
        {
            get { return ResourceManager.GetString("TestErrorNameTooLong", Culture); }
        }
    }
}
