using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Obrotro.Tests.Accessors;
using Xunit;

namespace Obrotro.Tests.Part001
{
    /// <summary>
    /// Runs HdxWebProxy.exe as the port-forwarding service would: started with a pipe on fd 3 that
    /// takes its port. A local web server answers with the request line and the client address it
    /// saw; microsocks (bound to 127.0.0.2 for its outgoing connections) is the SOCKS5 proxy, so
    /// an answer "from 127.0.0.2" came through the tunnel and "from 127.0.0.1" came directly.
    /// </summary>
    [Collection("HdxWebProxy registry")]
    public class HdxWebProxyTests : IDisposable
    {
        const string PolicyKey = @"Software\Obrotro\HdxMediastream";
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HdxWebProxy.exe");
        readonly TcpListener m_web = new TcpListener(IPAddress.Loopback, 0);
        readonly int m_webPort;
        readonly int m_socksPort = freePort();
        readonly Process m_socks;
        readonly PolicyValues m_policy = new PolicyValues().Keep(PolicyKey);
        Process m_proxy;

        public HdxWebProxyTests()
        {
            m_web.Start();
            m_webPort = ((IPEndPoint)m_web.LocalEndpoint).Port;
            new Thread(serveWeb) { IsBackground = true }.Start();
            m_socks = Process.Start(new ProcessStartInfo("microsocks", "-i 127.0.0.1 -p " + m_socksPort + " -b 127.0.0.2") { UseShellExecute = false });
        }

        public void Dispose()
        {
            foreach (var p in new[] { m_socks, m_proxy })
            {
                if (p != null && !p.HasExited) { p.Kill(); p.WaitForExit(); }
            }
            m_web.Stop();
            m_policy.Dispose();
        }

        static int freePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // Answers "GET /proxy.pac" with a PAC file that sends 127.0.0.1 through the SOCKS5 proxy,
        // anything else with the request line and the client address.
        void serveWeb()
        {
            while (true)
            {
                TcpClient client;
                try { client = m_web.AcceptTcpClient(); }
                catch (Exception) { return; }
                try
                {
                    using (client)
                    {
                        var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                        string requestLine = reader.ReadLine() ?? "";
                        while (!String.IsNullOrEmpty(reader.ReadLine())) { }
                        string body = requestLine.StartsWith("GET /proxy.pac")
                            ? "function FindProxyForURL(url, host) { return shExpMatch(host, '127.0.0.*') ? 'SOCKS5 127.0.0.1:" + m_socksPort + "' : 'DIRECT'; }"
                            : requestLine + " from " + ((IPEndPoint)client.Client.RemoteEndPoint).Address;
                        byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: " + body.Length + "\r\n\r\n" + body);
                        client.GetStream().Write(answer, 0, answer.Length);
                    }
                }
                catch (Exception) { }
            }
        }

        static void setPolicy(string address, bool allowNonTlsPacUri = false)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(PolicyKey))
            {
                key.SetValue("WebBrowserRedirectionProxyAddress", address);
                key.SetValue("AllowNonTlsPacUri", allowNonTlsPacUri ? 1 : 0);
                key.Flush();
            }
        }

        // Starts the proxy with the pipe handle "3" and returns the port it reports there.
        int startProxy()
        {
            m_proxy = Process.Start(new ProcessStartInfo("sh", "-c \"exec mono '" + Exe + "' " + Process.GetCurrentProcess().Id + " 3 3>&1 1>/dev/null 2>/dev/null\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            return Int32.Parse(m_proxy.StandardOutput.ReadLine());
        }

        // Sends one request the way a browser sends it to its proxy, plain or through CONNECT,
        // and returns the answer ("" when the proxy closed the connection).
        string browse(int proxyPort, bool connect)
        {
            using (var client = new TcpClient("127.0.0.1", proxyPort))
            {
                client.ReceiveTimeout = 5000;
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                Func<string, bool> send = text =>
                {
                    try { var bytes = Encoding.ASCII.GetBytes(text); stream.Write(bytes, 0, bytes.Length); return true; }
                    catch (IOException) { return false; }
                };
                if (connect)
                {
                    if (!send("CONNECT 127.0.0.1:" + m_webPort + " HTTP/1.1\r\n\r\n")) return "";
                    string status = reader.ReadLine();
                    if (status != "HTTP/1.1 200 OK") return status ?? "";
                    reader.ReadLine();
                    send("GET /page HTTP/1.1\r\n\r\n");
                }
                else if (!send("GET http://127.0.0.1:" + m_webPort + "/page HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n")) return "";
                try { return reader.ReadToEnd(); }
                catch (IOException) { return ""; }
            }
        }

        [Fact]
        public void Start_WithBadArguments_PrintsHelpAndReturnsMinusOne()
        {
            var p = Process.Start(new ProcessStartInfo("mono", "'" + Exe + "' notapid") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            string output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(10000));
            Assert.Equal(255, p.ExitCode);
            Assert.StartsWith("Usage: HdxWebProxy", output);
        }

        [Theory]
        [InlineData("SOCKS5", false, "127.0.0.2")]
        [InlineData("SOCKS5", true, "127.0.0.2")]
        [InlineData("DIRECT", false, "127.0.0.1")]
        [InlineData("DIRECT", true, "127.0.0.1")]
        public void Proxy_StaticProxyOrDirect_AnswersPlainAndConnectRequests(string policy, bool connect, string from)
        {
            setPolicy(policy == "DIRECT" ? "DIRECT" : "http://127.0.0.1:" + m_socksPort);
            int port = startProxy();
            Assert.EndsWith("\r\n\r\nGET /page HTTP/1.1 from " + from, browse(port, connect));
        }

        [Theory]
        [InlineData(true, "HTTP/1.0 200 OK")]
        // Without AllowNonTlsPacUri an http address is taken as a static proxy, which is no SOCKS5 server.
        [InlineData(false, "HTTP/1.1 502 Bad Gateway")]
        public void Proxy_PacFile_RoutesAsThePacFileSays(bool allowNonTlsPacUri, string status)
        {
            setPolicy("http://127.0.0.1:" + m_webPort + "/proxy.pac", allowNonTlsPacUri);
            string answer = browse(startProxy(), false);
            Assert.StartsWith(status, answer);
            if (allowNonTlsPacUri) Assert.EndsWith("from 127.0.0.2", answer);
        }

        [Fact]
        public void Proxy_Disabled_ClosesTheConnection()
        {
            setPolicy("none");
            Assert.Equal("", browse(startProxy(), false));
        }

        [Fact]
        public void PolicyChange_WhileRunning_ChangesTheRouteOfTheNextRequest()
        {
            setPolicy("DIRECT");
            int port = startProxy();
            Assert.EndsWith("from 127.0.0.1", browse(port, false));
            setPolicy("http://127.0.0.1:" + m_socksPort);
            string answer = "";
            for (var wait = Stopwatch.StartNew(); wait.ElapsedMilliseconds < 20000 && !answer.EndsWith("from 127.0.0.2"); Thread.Sleep(200))
            {
                answer = browse(port, false);
            }
            Assert.EndsWith("from 127.0.0.2", answer);
        }
    }
}
