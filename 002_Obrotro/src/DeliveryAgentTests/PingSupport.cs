using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Obrotro.Fenvavel;
using Obrotro.Fenvavel.FenvavelUtilities;


namespace Obrotro.DeliveryAgentTests
{
    /// <summary>
    /// Supporting methods and common constants for performing a ping/telnet test of a website
    /// </summary>
    public static class PingSupport
    {
        /// <summary>
        /// Trim strips a fixed set of edge characters. Delimit splits on separators and rejoins the
        /// pieces with a caller-supplied delimiter.
        /// </summary>
        private enum ParseAction
        {
            Trim = 0,      //trim control characters at beginning and end of string
            Delimit = 1    //delimit string by removing control characters
        };

        ///<summary>
        /// Tests a URL for a for a valid Website (VDA)
        ///</summary>
        ///<param name="address">URL to test</param>
        ///<param name="port">Port to use in ping</param>        
        ///<param name="service">Required service on remote machine</param>
        ///<param name="testTargetType">The target we are testing for.</param>
        ///<param name="errorMessage">Error message if test fails</param>
        ///<returns>A value that represents whether the test succeeded or failed</returns>        
        ///<remarks>This routine only ignores control characters.  It does not ignore layout, currency, or other characters</remarks>
        public static TestAddressResult TestAddress(string address, int port, string service, TestTargetType testTargetType, out string errorMessage)
        {
            //trim control characters first
            string addressToTest = ParseString(address, ParseAction.Trim, null);

            //Initialize local error and local success status to true
            errorMessage = String.Empty;

            //check to see if this is an IP Address
            bool ipAddrIsValid = true;
            // Any address that parses as an IP literal is rejected before DNS is used, so only
            // host names reach the lookup.
            try
            {
                IPAddress.Parse(addressToTest);
            }
            catch (FormatException)
            {
                ipAddrIsValid = false;
            }

            if (ipAddrIsValid)
            {
                errorMessage = String.Format(CultureInfo.CurrentCulture, Strings.TestAddressErrorIPAddressNotAllowed);
                Log.TraceErr(errorMessage);
                return TestAddressResult.IPAddress;
            }

            // Names with characters that Uri rejects stop here, before any network call is made.
            if (Uri.CheckHostName(addressToTest) != UriHostNameType.Dns)
            {
                errorMessage = String.Format(CultureInfo.CurrentCulture, Strings.InvalidDomainName, address);
                // Uri class doesn't handle unicode well. Log error and report an invalid domain name.
                // If VDA is unreachable to the controller, error will appear in GPM.
                Log.TraceErr(errorMessage);
                return TestAddressResult.InvalidDomainName;
            }

            IPHostEntry HostEntry;
            
            //before testing, verify the addressToTest wasn't empty before or after trimming
            //this can occur because the test for ip address, strings originally containing /t/r/n 
            // or similar messages above will be trimmed successfully but will not pass the isvalidipaddress check
            if (string.IsNullOrEmpty(addressToTest) || string.IsNullOrEmpty(address))
            {
                errorMessage = String.Format(CultureInfo.CurrentCulture, Strings.TestAddressErrorAddressEmpty, address);
                return TestAddressResult.UnknownTarget;
            }
            try
            {

                // The resolved canonical HostName, not the caller's text, is the name passed on to
                // the connection step.
                HostEntry = Dns.GetHostEntry(addressToTest);
            }
            catch (Exception e)
            {
                Type exType = e.GetType();
                if (exType == typeof(SocketException))
                {
                    // 11001 is the Winsock "host not found" code, so it gets its own not-found
                    // message. Every other socket error is reported as a general DNS error.
                    if (((SocketException) e).ErrorCode == (int)SocketError.HostNotFound)
                    {
                        errorMessage = String.Format(CultureInfo.CurrentCulture, Strings.TestAddressErrorAddressNotFound, address);
                    }
                    else
                    {
                        errorMessage = String.Format(CultureInfo.CurrentCulture, Strings.TestAddressErrorDNSError, e.Message, address);
                    }
                }
                else
                {
                    // Only the argument exception types listed here are turned into messages. Any
                    // other exception is rethrown to the caller.
                    if (exType == typeof(ArgumentOutOfRangeException))
                        errorMessage = String.Format(CultureInfo.CurrentCulture, Strings.TestErrorNameTooLong, address);
                    else if (exType == typeof(ArgumentException))
                        errorMessage = String.Format(CultureInfo.CurrentCulture, Strings.TestAddressErrorInvalidIPAddress, address,e);
                    else if (exType == typeof(ArgumentNullException))
                        errorMessage = String.Format(CultureInfo.CurrentCulture, Strings.TestAddressErrorUnexpectedError, e.Message, address);
                    else
                        throw;
                }
                Log.TraceErr(errorMessage);
                return TestAddressResult.UnknownTarget;
            }

            // PingWcf resolves HostName again inside ConnectSocket, so DNS is queried twice for
            // each test.
            return PingWcf(HostEntry.HostName, port, service, testTargetType, out errorMessage);
        }

        /// <summary>
        /// Sends only the headers of a one-byte POST with Expect: 100-continue. The target counts
        /// as found only when the reply begins exactly with "HTTP/1.1 100 Continue".
        /// </summary>
        private static TestAddressResult PingWcf(string host, int port, string service, TestTargetType testTargetType, out string errorMessage)
        {
            Log.TraceMsg("Ping Service: {0}", service);
            // form the connection request (Expect 100-continue is required to have http request smuggling mitigation validation)
            string requestString =
                string.Format("POST {0} HTTP/1.1\r\nContent-Type: application/soap+xml; charset=utf-8\r\nHost: {1}:{2}\r\nContent-Length: 1\r\nExpect: 100-continue\r\nConnection: Close\r\n\r\n",
                               service, host, port);
            errorMessage = string.Empty;
            Socket socket;
            try
            {
                socket = ConnectSocket(host, port);
            }
            catch (SocketException e)
            {
                Log.TraceErr(e.ToString());
                errorMessage = String.Format(CultureInfo.CurrentCulture, Strings.TestAddressErrorUnableToOpenConnection, host);
                //If the server is there but the service is not running, Windows sends an RST packet and .Net throws "No connection could be made because the target machine actively refused it"  "socketException
                if (e.ErrorCode == (int)SocketError.TimedOut)
                {
                    Log.TraceMsg("Connection timed out");
                    return TestAddressResult.Timeout;
                }
                else
                {
                    Log.TraceMsg("Not a {0}", testTargetType);    
                    return TestAddressResult.NotTheTarget;
                }
            }

            // ConnectSocket returns null when the resolved address list is empty.
            if (socket == null)
            {
                errorMessage = String.Format(CultureInfo.CurrentCulture, Strings.TestAddressErrorUnableToOpenConnection, host);
                Log.TraceErr(errorMessage);
                return TestAddressResult.NotTheTarget;
            }

            Log.TraceMsg("Connection established to {1} using protocol {0}", socket.ProtocolType, socket.RemoteEndPoint);

            try
            {
                byte[] sendBytes = Encoding.ASCII.GetBytes(requestString);
                socket.Send(sendBytes, sendBytes.Length, SocketFlags.None);


                //validate that connection is to expected IIS Website
                byte[] responseBuffer = new byte[21]; //length of the word 'HTTP/1.1 100 Continue'
                // The timeout is set after Send and before Receive, so only the wait for the reply
                // is bounded to 5 seconds.
                socket.ReceiveTimeout = 5000; //5 seconds

                // A single Receive may return fewer than 21 bytes. A short read leaves zero bytes
                // in the buffer, and the comparison below then fails.
                socket.Receive(responseBuffer);

                string responseString = Encoding.ASCII.GetString(responseBuffer);

                // Send whitespace to idenfify as a bad request for http request smuggling mitigation 
                byte[] denyString = new byte[1] { 0x20 };
                // The single space fills the one-byte body promised by Content-Length, which
                // completes the request before the socket is closed.
                socket.Send(denyString, 1, SocketFlags.None);
                socket.Close();

                // The comparison is ordinal and case-sensitive against the full 21-byte buffer.
                if (responseString == "HTTP/1.1 100 Continue")
                {                   
                    Log.TraceMsg("RalveVan {0} found on {1}", testTargetType, host);
                    return TestAddressResult.TargetFound;
                }
                errorMessage = String.Format(CultureInfo.CurrentCulture, Strings.TestAddressErrorInvalidResponse, host);
            }
            catch (SocketException e)
            {
                errorMessage = String.Format(CultureInfo.CurrentCulture, Strings.TestAddressErrorCommunicationError, (int)e.SocketErrorCode, host);
            }            

            Log.TraceErr(errorMessage);
            return TestAddressResult.NotTheTarget;

        }

        

        /// <summary>
        /// Tries each resolved address in order and returns the first socket that connects. A
        /// failed Connect moves on to the next address; if none connects, the last error is thrown.
        /// </summary>
        private static Socket ConnectSocket(string server, int port)
        {
            // CTX127246 - On a mixed lab (IPv4 and IPv6), we have faced scenarios where 'Checkdns' and 'PingFullNameToTcpPort' tests fails
            // This is due to static HostName string formation i.e. stringName = "IPv4Address(localhost) + ipv6-localhost". As the split cannot
            // determine as to which IP Address is of which version, the test fails.
            // The this change makes code to be agnostic to DNS & IP Address Settings       
            IPHostEntry hostEntry = Dns.GetHostEntry(server);
            SocketException lastError = null;
            foreach (IPAddress address in hostEntry.AddressList)
            {
                IPEndPoint ipe = new IPEndPoint(address, port);
                Socket tempSocket =
                    new Socket(ipe.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    tempSocket.Connect(ipe);
                }
                catch (SocketException e)
                {
                    lastError = e;
                    tempSocket.Close();
                    continue;
                }
                if (tempSocket.Connected) { return tempSocket; }
            }
            if (lastError != null) { throw lastError; }
            return null;
        }


        private static string ParseString(string stringToParse, ParseAction action, string delimiter)
        {
            // These are edge characters for Trim. Interior characters are left alone, so "(host)"
            // becomes "host" but "a b" keeps its space.
            const string ipAddressCharacters = " {}\"\t'().-";
            const string delimitCharacters = " ,;\t:";
            string strRvl = null;

            switch (action)
            {
                case ParseAction.Trim:

                    // Throws if stringToParse is null, so TestAddress cannot accept a null
                    // address.
                    strRvl = stringToParse.Trim(ipAddressCharacters.ToCharArray());
                    break;

                case ParseAction.Delimit:
                    string[] strsplt = stringToParse.Split(delimitCharacters.ToCharArray());

                    int i;
                    // Joins every piece except the last with the delimiter. For example, "a,b;c"
                    // with "|" becomes "a|b|c".
                    for (i = 0; i < (strsplt.Length - 1); i++)
                    {
                        strRvl = strRvl + strsplt[i] + delimiter;
                    }

                    strRvl += strsplt[i];

                    break;
                default:
                    Log.TraceErr("ParseString: Unknown Action.");
                    break;
            }
            return strRvl;
        }

        // Converts the supplied test results into a localized string.
        public static string ConvertTestPingResultToLocalizedString(TestAddressResult testResult)
        {
            // Throws KeyNotFoundException for any TestAddressResult value that has no entry in the
            // dictionary below.
            return TestPingResultToLocalizedString[testResult];
        }

        /// <summary>
        /// Dictionary for converting test address results to their localized equivalents
        /// </summary>
        private static readonly Dictionary<TestAddressResult, string> TestPingResultToLocalizedString =
            new Dictionary<TestAddressResult, string>() {
                {TestAddressResult.IPAddress, Strings.TestAddressResult_IPAddress},
                {TestAddressResult.InvalidDomainName, Strings.TestAddressResult_InvalidDomainName},
                {TestAddressResult.NotTheTarget, Strings.TestAddressResult_NotTheTarget},
                {TestAddressResult.TargetFound, Strings.TestAddressResult_TargetFound},
                {TestAddressResult.Timeout, Strings.TestAddressResult_Timeout},
                {TestAddressResult.UnknownError, Strings.TestAddressResult_UnknownError},
                {TestAddressResult.UnknownTarget, Strings.TestAddressResult_UnknownTarget}
            };


    }
}
