/*
 * Probes two local TCP ports whose numbers are read through IcaMiscellaneaAccessors with RsopOnly
 * and NoCache settings. The ICA listener port must send a six-character signature after a
 * connection is made. The session reliability port only has to accept a connection. CheckListeners
 * runs both probes in that order and merges them into one response. That response passes only when
 * both probes pass, and it lists the listener messages first, then the session reliability
 * messages.
 */
using System;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using Obrotro.GroupPolicy.Accessors;
using Obrotro.GroupPolicy.GpfxObjects;

namespace Obrotro.DeliveryAgentTests
{
    /// <summary>
    /// Contains the method which has the logic for the CheckICAListener test
    /// </summary>
    public static class CheckIcaListener
    {
        private const string HostName = "localhost";
        /// <summary>
        /// Milliseconds, applied only to the stream read; the TcpClient connect is not bounded by
        /// it.
        /// </summary>
        private const int DefaultTestTimeout = 10000;  // 10 second timeout
        
        internal static CheckIcaListenerResponse CheckIcaListenerPort()
        {
            IcaMiscellaneaAccessors icaMiscellaneaAccessors = new IcaMiscellaneaAccessors(LockSetting.RsopOnly, CacheSetting.NoCache);
            int IcaListenerPort = icaMiscellaneaAccessors.IcaListenerPortNumber;
            TcpClient tcpclient = null;
            NetworkStream networkstream = null;
            CheckIcaListenerResponse cilResp = new CheckIcaListenerResponse(Result.Fail);

            try
            {
                tcpclient = new TcpClient(HostName, IcaListenerPort);
                // Expected signature: two 0x7f characters, the letters ICA, then a NUL character.
                char[] charDataForICASig = new char[] { (char)0x7f, (char)0x7f, 'I', 'C', 'A', (char)0x0 };

                networkstream = tcpclient.GetStream();
                networkstream.ReadTimeout = DefaultTestTimeout;

                // The buffer holds exactly the signature length, but a single Read may return
                // fewer bytes. In that case count is smaller, the decoded string is shorter, and
                // the comparison fails.
                byte[] recvBuffer = new byte[charDataForICASig.Length];
                //Here, the encoding will be determined by its signature
                int count = networkstream.Read(recvBuffer, 0, charDataForICASig.Length);

                //Convert the data received into a string
                string strReadFromBuffer = Encoding.UTF8.GetString(recvBuffer, 0, count);
                string strDataForICASigInUtf8 = new string(charDataForICASig);
                
                // Both sides are uppercased and then compared ignoring case, so only the letters
                // are case-insensitive. The control bytes must match exactly after UTF-8 decoding.
                if (string.Compare(strReadFromBuffer.ToUpper(CultureInfo.InvariantCulture), strDataForICASigInUtf8.ToUpper(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase) == 0)
                {
                    cilResp.TestResult = Result.Pass;
                    cilResp.AddToMessageList(string.Format(CultureInfo.CurrentCulture, Strings.CheckIcaListener_IcaListenerPortTestPassed, IcaListenerPort));
                }
                else
                {
                    cilResp.TestResult = Result.Fail;
                    cilResp.AddToMessageList(string.Format(CultureInfo.CurrentCulture, Strings.CheckIcaListener_TestFailedIncorrectDataFromServer, IcaListenerPort));
                }
            }
            catch (Exception)
            {
                cilResp.TestResult = Result.Fail;
                cilResp.AddToMessageList(string.Format(CultureInfo.CurrentCulture, Strings.CheckIcaListener_IcaPortClosed, IcaListenerPort));
                
            }
            finally
            {
                // Both objects are closed whether or not the probe succeeded; a null check covers
                // a failure before they were created.
                if (tcpclient != null)
                    tcpclient.Close();
                if (networkstream != null)
                    networkstream.Close();
            }
            return cilResp;
        }

        internal static CheckIcaListenerResponse CheckSessionReliabilityPort()
        {
            IcaMiscellaneaAccessors icaMiscellaneaAccessors = new IcaMiscellaneaAccessors(LockSetting.RsopOnly, CacheSetting.NoCache);
            int IcaListenerPort = icaMiscellaneaAccessors.SessionReliabilityPort;
            TcpClient tcpclient = null;
            CheckIcaListenerResponse cilResp = new CheckIcaListenerResponse(Result.Fail);
            try
            {
                // A successful connect is enough for Pass; nothing is sent or read.
                tcpclient = new TcpClient(HostName, IcaListenerPort);
                cilResp.TestResult = Result.Pass;
                cilResp.AddToMessageList(string.Format(CultureInfo.CurrentCulture, Strings.CheckIcaListener_SessionReliabilityPortTestPassed, IcaListenerPort));
            }
            catch (Exception)
            {
                cilResp.TestResult = Result.Fail;
                cilResp.AddToMessageList(string.Format(CultureInfo.CurrentCulture, Strings.CheckIcaListener_SessionReliabilityPortClosed, IcaListenerPort));
            }
            finally
            {
                if (tcpclient != null)
                    tcpclient.Close();
            }
            return cilResp;
        }

        public static CheckIcaListenerResponse CheckListeners()
        {
            // The two probes run one after the other; the second runs even when the first fails.
            var CIResp = CheckIcaListenerPort();
            var SRResp = CheckSessionReliabilityPort();
            CheckIcaListenerResponse cilResp;

            if (CIResp.TestResult == Result.Pass && SRResp.TestResult == Result.Pass)
            {
                // The listener messages are copied in as they are. Each session reliability
                // message is appended through AddToMessageList, which adds two leading spaces
                // because the list is not empty. For example, ["A"] plus "B" gives ["A", "  B"].
                cilResp = new CheckIcaListenerResponse(Result.Pass, CIResp.MessageList);
                foreach (string msg in SRResp.MessageList)
                {
                            cilResp.AddToMessageList(msg);
                }
            }
            else
            {
                // Any probe that did not pass makes the whole test Fail; the messages are merged
                // the same way as above.
                cilResp = new CheckIcaListenerResponse(Result.Fail, CIResp.MessageList);
                foreach (string msg in SRResp.MessageList)
                {
                            cilResp.AddToMessageList(msg);
                }
            }

            return cilResp;
        }
    }
}
